using System.Linq;

using Deadline.Cloud;
using Deadline.ProxyServer.API.ServiceModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/clouds routes: the cloud regions by cloud ID, and the instances started in them by VM instance ID.
    /// </summary>
    public partial class ProxyWebService
    {
        public DataBatch<CloudRegion> GetCloudRegions( string[] cloudIDs, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.CloudStorage.Regions.Get( cloudIDs ), transactionID );
        }

        public CloudRegion GetCloudRegion( string cloudID, bool invalidateCache )
        {
            return DataController.CloudStorage.Regions.Get( cloudID );
        }

        public CloudRegion GetCloudRegionByName( string cloudName )
        {
            return DataController.CloudStorage.GetCloudRegionByName( cloudName );
        }

        /// <summary>
        /// Wraps the one region in an array so single and batch saves go through the same storage
        /// call.
        /// </summary>
        public bool SaveCloudRegion( CloudRegion cloudRegion )
        {
            return SaveCloudRegions( new[] { cloudRegion } );
        }

        public bool SaveCloudRegions( CloudRegion[] cloudRegions )
        {
            DataController.CloudStorage.Regions.Save( cloudRegions );
            // True whenever Save returns; a failing save surfaces as an exception.
            return true;
        }

        public bool DeleteCloudRegions( string[] cloudRegionNames )
        {
            return DataController.CloudStorage.DeleteCloudRegions( cloudRegionNames );
        }

        public bool CloudRegionExists( string cloudID )
        {
            // A region exists exactly when the lookup by cloud ID gives a non-null region.
            return DataController.CloudStorage.Regions.Get( cloudID ) != null;
        }

        public DataBatch<CloudInstance> GetCloudInstances( string[] vmInstanceIDs, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.CloudStorage.Instances.Get( vmInstanceIDs ), transactionID );
        }

        public DataBatch<CloudInstance> GetCloudInstancesByStatus( InstanceStatus status, string transactionID )
        {
            return Batch( DataController.CloudStorage.GetCloudInstancesByStatus( status ), transactionID );
        }

        public DataBatch<CloudInstance> GetCloudInstancesByMapping( GroupMapping mapping, string transactionID )
        {
            return Batch( DataController.CloudStorage.GetCloudInstancesByMapping( mapping ), transactionID );
        }

        /// <summary>
        /// One instance or the storage's result for no match, not a batch, though the route name is
        /// plural.
        /// </summary>
        public CloudInstance GetCloudInstancesByHostName( string hostname )
        {
            return DataController.CloudStorage.GetCloudInstanceByHostName( hostname );
        }

        public bool DeleteCloudInstances( string[] vmInstanceIDs )
        {
            // The storage's result is returned as is, so false comes from the storage.
            return DataController.CloudStorage.Instances.Delete( vmInstanceIDs );
        }

        public bool SaveCloudInstances( CloudInstance[] cloudInstances )
        {
            DataController.CloudStorage.Instances.Save( cloudInstances );
            return true;
        }

        public DataBatch<string> GetCloudRegionNames( bool invalidateCache, string transactionID )
        {
            // Only the region names go into the batch; every stored region contributes one name,
            // in the order GetAll gives them.
            return Batch( DataController.CloudStorage.Regions.GetAll().Select( r => r.Name ), transactionID );
        }
    }
}
