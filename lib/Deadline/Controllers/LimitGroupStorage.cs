namespace Deadline.Controllers
{
    /// <summary>
    /// The limit groups that cap how many workers render a job at once.
    /// </summary>
    public class LimitGroupStorage
    {
        /// <summary>
        /// No program here stores these documents yet, so there is nothing to follow.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }

        public void FlushCache()
        {
        }
    }
}
