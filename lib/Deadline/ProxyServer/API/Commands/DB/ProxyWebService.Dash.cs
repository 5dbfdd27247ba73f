using System;
using System.Globalization;

using Deadline.Dash;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.DashModels;
using Deadline.ProxyServer.DeadlineModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/dash routes: the cloud portal's settings, infrastructures by stack name, fleet requests and fleet
    /// instances by ID, and fleet health by region.
    /// </summary>
    public partial class ProxyWebService
    {
        public AWSPortalSettings GetDAWSSettings( bool invalidateCache )
        {
            return DataController.DashStorage.GetDAWSSettings( invalidateCache );
        }

        public bool SaveDAWSSettings( AWSPortalSettings settings )
        {
            DataController.DashStorage.Documents.Save( settings );
            return true;
        }

        public bool SaveAssetServerSettings( AssetServerSettings settings )
        {
            DataController.DashStorage.Documents.Save( settings );
            return true;
        }

        public AssetServerSettings GetAssetServerSettings( bool invalidateCache )
        {
            // Never null: with no stored settings the caller gets a fresh default
            // AssetServerSettings.
            return DataController.DashStorage.Documents.Get<AssetServerSettings>() ?? new AssetServerSettings();
        }

        public DataBatch<AWSPortalInfrastructure> GetDashInfrastructures( string[] stackNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.DashStorage.Infrastructures.Get( stackNames ), transactionID );
        }

        public AWSPortalInfrastructure GetDashInfrastructure( string stackName, bool invalidateCache )
        {
            return DataController.DashStorage.Infrastructures.Get( stackName );
        }

        public bool SaveDashInfrastructures( AWSPortalInfrastructure[] dashInfrastructures )
        {
            DataController.DashStorage.Infrastructures.Save( dashInfrastructures );
            return true;
        }

        public bool SaveDashInfrastructure( AWSPortalInfrastructure dashInfrastructure )
        {
            // Goes through the batch save so one and many infrastructures are stored the same way.
            return SaveDashInfrastructures( new[] { dashInfrastructure } );
        }

        public bool DeleteDashInfrastructures( string[] stackNames )
        {
            return DataController.DashStorage.Infrastructures.Delete( stackNames );
        }

        public DataBatch<DashFleetRequest> GetDashFleetRequests( string[] requestIds, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.DashStorage.FleetRequests.Get( requestIds ), transactionID );
        }

        public DashFleetRequest GetDashFleetRequest( string requestID, bool invalidateCache )
        {
            return DataController.DashStorage.FleetRequests.Get( requestID );
        }

        public bool SaveDashFleetRequests( DashFleetRequest[] dashFleetRequests )
        {
            DataController.DashStorage.FleetRequests.Save( dashFleetRequests );
            return true;
        }

        public bool SaveDashFleetRequest( DashFleetRequest dashFleetRequest )
        {
            // Same path as the batch save, with a one-element array.
            return SaveDashFleetRequests( new[] { dashFleetRequest } );
        }

        public bool DeleteDashFleetRequests( string[] requestIds )
        {
            return DataController.DashStorage.FleetRequests.Delete( requestIds );
        }

        public DataBatch<DashFleetInstance> GetDashInstances( string[] instanceIDs, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.DashStorage.FleetInstances.Get( instanceIDs ), transactionID );
        }

        public DashFleetInstance GetDashInstance( string instanceID, bool invalidateCache )
        {
            return DataController.DashStorage.FleetInstances.Get( instanceID );
        }

        public bool SaveDashInstances( DashFleetInstance[] dashInstances )
        {
            DataController.DashStorage.FleetInstances.Save( dashInstances );
            return true;
        }

        public bool SaveDashInstance( DashFleetInstance dashInstance )
        {
            // Same path as the batch save, with a one-element array.
            return SaveDashInstances( new[] { dashInstance } );
        }

        public bool DeleteDashInstances( string[] instanceIDs )
        {
            return DataController.DashStorage.FleetInstances.Delete( instanceIDs );
        }

        public bool UpdateDashFleetHealth( RegionFleetsHealth regionFleetsHealth )
        {
            // Always true once the storage returns; errors come back as exceptions.
            DataController.DashStorage.UpdateDashFleetHealth( regionFleetsHealth );
            return true;
        }

        public FleetHealthStatusModel GetFleetHealthSummary( string region )
        {
            return DataController.DashStorage.GetFleetHealthSummary( region );
        }

        public ModifiedInfrastructureModel GetModifiedInfrastructures( string lastAutoUpdate, string lastDeletion )
        {
            // Both times go through ParseTime, so a missing or unreadable time asks for every
            // change rather than failing.
            return DataController.DashStorage.Infrastructures.GetModified<ModifiedInfrastructureModel>( ParseTime( lastAutoUpdate ), ParseTime( lastDeletion ) );
        }

        public ModifiedFleetRequestModel GetModifiedRequests( string lastAutoUpdate, string lastDeletion )
        {
            return DataController.DashStorage.FleetRequests.GetModified<ModifiedFleetRequestModel>( ParseTime( lastAutoUpdate ), ParseTime( lastDeletion ) );
        }

        public ModifiedFleetInstanceModel GetModifiedInstances( string lastAutoUpdate, string lastDeletion )
        {
            return DataController.DashStorage.FleetInstances.GetModified<ModifiedFleetInstanceModel>( ParseTime( lastAutoUpdate ), ParseTime( lastDeletion ) );
        }

        public AssetServerInfo GetAssetServerInfo( bool invalidateCache )
        {
            // No default is put in place here, unlike GetAssetServerSettings, so the caller gets
            // exactly what the document store returns.
            return DataController.DashStorage.Documents.Get<AssetServerInfo>();
        }

        public bool SaveAssetServerInfo( AssetServerInfo info )
        {
            DataController.DashStorage.Documents.Save( info );
            return true;
        }

        /// <summary>
        /// A time that a caller got back from a modified route; none (every change since ever) when it sends none.
        /// </summary>
        private static DateTime ParseTime( string time )
        {
            // InvariantCulture keeps the result independent of the server's culture, and
            // RoundtripKind keeps a trailing Z or offset as UTC or local. A null, empty or
            // unparseable string gives DateTime.MinValue.
            return DateTime.TryParse( time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed ) ? parsed : DateTime.MinValue;
        }
    }
}
