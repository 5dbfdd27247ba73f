using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.BalancerModels;
using Deadline.Balancer;
using Deadline.Reports;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/balancers routes: the Balancers' infos, settings and histories.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// Returns whatever the storage holds for the primary Balancer; invalidateCache is handed
        /// on unchanged.
        /// </summary>
        public BalancerSettings GetPrimaryBalancerSettings( bool invalidateCache )
        {
            return DataController.BalancerStorage.GetPrimaryBalancerSettings( invalidateCache );
        }

        public DataBatch<BalancerInfo> GetBalancerInfos( string[] balancerNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.BalancerStorage.Infos.Get( balancerNames ), transactionID );
        }

        /// <summary>
        /// The model goes in and comes back: the storage decides from the caller's model which
        /// Balancers changed.
        /// </summary>
        public ModifiedBalancersModel GetModifiedBalancers( ModifiedBalancersModel data )
        {
            return DataController.BalancerStorage.GetModified( data );
        }

        public DataBatch<string> GetBalancerNames( bool invalidateCache, string transactionID )
        {
            return Batch( DataController.BalancerStorage.GetNames(), transactionID );
        }

        public HistoryCollection GetBalancerReports( string balancerName )
        {
            return DataController.BalancerStorage.GetHistory( balancerName );
        }

        /// <summary>
        /// Always true once Save returns; a storage failure reaches the caller as an exception, not
        /// as false.
        /// </summary>
        public bool SaveBalancerInfos( BalancerInfo[] balancerInfo )
        {
            DataController.BalancerStorage.Infos.Save( balancerInfo );
            return true;
        }

        public DataBatch<BalancerInfoSettings> GetBalancerInfoSettings( string[] balancerNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.BalancerStorage.GetInfoSettings( balancerNames ), transactionID );
        }

        public DataBatch<BalancerSettings> GetBalancerSettingsList( string[] balancerNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.BalancerStorage.Settings.Get( balancerNames ), transactionID );
        }

        public bool SaveBalancerSettings( BalancerSettings[] balancerSettings )
        {
            // Always true once the storage returns; failures propagate as exceptions.
            DataController.BalancerStorage.SaveBalancerSettings( balancerSettings );
            return true;
        }

        public bool DeleteBalancers( string[] balancerNames )
        {
            // The storage's own result is passed through, so false here comes from the storage.
            return DataController.BalancerStorage.Delete( balancerNames );
        }

        public bool AddBalancerHistoryEntries( HistoryEntry[] entries, string balancerName, int maxEntries )
        {
            // The storage takes the name before the entries, unlike this route; keep the two
            // orders apart when either signature changes.
            DataController.BalancerStorage.AddHistoryEntries( balancerName, entries, maxEntries );
            return true;
        }
    }
}
