namespace Deadline.Controllers
{
    /// <summary>
    /// The Pulses' settings.
    /// </summary>
    public class PulseStorage
    {
        /// <summary>
        /// No program here stores these documents yet, so there is nothing to follow.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }
    }
}
