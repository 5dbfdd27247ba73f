namespace Deadline.Controllers
{
    /// <summary>
    /// The cloud providers' settings.
    /// </summary>
    public class CloudStorage
    {
        /// <summary>
        /// No program here stores these documents yet, so there is nothing to follow.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }
    }
}
