namespace Deadline.Controllers
{
    /// <summary>
    /// The Balancers' settings.
    /// </summary>
    public class BalancerStorage
    {
        /// <summary>
        /// No program here stores these documents yet, so there is nothing to follow.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }
    }
}
