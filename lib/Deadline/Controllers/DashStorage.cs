namespace Deadline.Controllers
{
    /// <summary>
    /// The resource tracker's records of the farm's machines.
    /// </summary>
    public class DashStorage
    {
        /// <summary>
        /// No program here stores these documents yet, so there is nothing to follow.
        /// </summary>
        public void StartResourceTrackerAutoUpdating()
        {
        }
    }
}
