using Deadline.ProxyServer.API.ServiceModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/proxyservers routes: the remote connection servers' status records and settings.
    /// </summary>
    public partial class ProxyWebService
    {
        public DataBatch<ProxyServerInfoSettings> GetProxyServerInfoSettings( string[] proxyNames, bool invalidateCache, string transactionID )
        {
            // As with the other status records, lists go through Batch with the caller's
            // transactionID.
            return Batch( DataController.ProxyServerStorage.GetInfoSettings( proxyNames ), transactionID );
        }

        public ModifiedProxyServersModel GetModifiedProxyServers( ModifiedProxyServersModel data )
        {
            // The client's model goes to the storage whole; the storage builds the reply.
            return DataController.ProxyServerStorage.GetModified( data );
        }

        public DataBatch<ProxyServerInfo> GetProxyServerInfos( string[] proxyNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.ProxyServerStorage.Infos.Get( proxyNames ), transactionID );
        }

        public DataBatch<string> GetProxyServerNames( bool invalidateCache, string transactionID )
        {
            return Batch( DataController.ProxyServerStorage.GetNames(), transactionID );
        }

        public bool SaveProxyServerInfos( ProxyServerInfo[] proxyServerInfo )
        {
            // True whenever Save returns; failures reach the caller as exceptions.
            DataController.ProxyServerStorage.Infos.Save( proxyServerInfo );
            return true;
        }

        public bool SaveProxyServerSettings( ProxyServerSettings[] proxyServerSettings )
        {
            DataController.ProxyServerStorage.SaveSettings( proxyServerSettings );
            return true;
        }

        public DataBatch<ProxyServerSettings> GetProxyServerSettingsList( string[] proxyNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.ProxyServerStorage.Settings.Get( proxyNames ), transactionID );
        }

        public bool DeleteProxyServers( string[] proxyNames )
        {
            // Returns the storage's own result, unlike the saves.
            return DataController.ProxyServerStorage.Delete( proxyNames );
        }
    }
}
