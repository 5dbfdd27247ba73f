using System.Linq;

using Deadline.Cloud;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The cloud regions and the instances started in them.
    /// </summary>
    public class CloudStorage
    {
        public CloudStorage( MongoDatabase database )
        {
            Regions = new TrackedStorage<CloudRegion>( database, "CloudRegions" );
            Instances = new TrackedStorage<CloudInstance>( database, "CloudInstances" );
        }

        public TrackedStorage<CloudRegion> Regions { get; }

        public TrackedStorage<CloudInstance> Instances { get; }

        /// <summary>
        /// Nothing here follows the cloud documents, so there is nothing to poll.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }

        /// <summary>
        /// The region with that name, or null.
        /// </summary>
        public CloudRegion GetCloudRegionByName( string name )
        {
            return Regions.GetAll().FirstOrDefault( r => r.Name == name );
        }

        /// <summary>
        /// Deletes the regions with those names; true when there was one.
        /// </summary>
        public bool DeleteCloudRegions( string[] names )
        {
            return Regions.Delete( Regions.GetAll().Where( r => names.Contains( r.Name ) ).Select( r => r.ID ).ToArray() );
        }

        public CloudInstance[] GetCloudInstancesByStatus( InstanceStatus status )
        {
            return Instances.GetAll().Where( i => i.Status == status ).ToArray();
        }

        /// <summary>
        /// The instances of the mapping's region that render its group.
        /// </summary>
        public CloudInstance[] GetCloudInstancesByMapping( GroupMapping mapping )
        {
            return Instances.GetAll().Where( i => i.CloudID == mapping.CloudID && i.Group == mapping.Group ).ToArray();
        }

        /// <summary>
        /// The instance with that host name, or null.
        /// </summary>
        public CloudInstance GetCloudInstanceByHostName( string hostName )
        {
            return Instances.GetAll().FirstOrDefault( i => i.HostName == hostName );
        }
    }
}
