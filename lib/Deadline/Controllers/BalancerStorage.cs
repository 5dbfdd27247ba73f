using Deadline.Balancer;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The Balancer' infos, settings and histories.
    /// </summary>
    public class BalancerStorage : InfoSettingsStorage<BalancerInfo, BalancerSettings, BalancerInfoSettings>
    {
        public BalancerStorage( MongoDatabase database ) : base( database, "Balancer" )
        {
        }

        /// <summary>
        /// Nothing here follows the Balancer' documents, so there is nothing to poll.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }

        /// <summary>
        /// The primary Balancer's settings, or null when none is the primary.
        /// </summary>
        public BalancerSettings GetPrimaryBalancerSettings( bool invalidateCache = true )
        {
            return GetPrimarySettings();
        }

        /// <summary>
        /// The Balancer's settings, or null when none are stored.
        /// </summary>
        public BalancerSettings GetBalancerSettings( string name, bool invalidateCache = true )
        {
            return Settings.Get( name );
        }

        public void SaveBalancerSettings( params BalancerSettings[] settings )
        {
            SaveSettings( settings );
        }
    }
}
