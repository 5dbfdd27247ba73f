using Deadline.ProxyServer;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The remote connection servers' settings and status records, by machine name.
    /// </summary>
    public class ProxyServerStorage
    {
        private readonly MongoGenericStorage<ProxyServerSettings> m_settings;
        private readonly MongoGenericStorage<ProxyServerInfo> m_infos;

        public ProxyServerStorage( MongoDatabase database )
        {
            m_settings = new MongoGenericStorage<ProxyServerSettings>( database, "ProxyServerSettings" );
            m_infos = new MongoGenericStorage<ProxyServerInfo>( database, "ProxyServerInfo" );
        }

        /// <summary>
        /// The server's settings; new ones (not yet saved) when none are stored.
        /// </summary>
        public ProxyServerSettings GetProxyServerSettings( string name, bool invalidateCache = true )
        {
            return m_settings.Get( name ) ?? new ProxyServerSettings { ProxyServerName = name };
        }

        public void SaveProxyServerSettings( ProxyServerSettings settings )
        {
            m_settings.Save( settings.ProxyServerName, settings );
        }

        /// <summary>
        /// The server's status record; a new one (not yet saved) when none is stored.
        /// </summary>
        public ProxyServerInfo GetProxyServerInfo( string name, bool invalidateCache = true )
        {
            return m_infos.Get( name ) ?? new ProxyServerInfo { ProxyServerName = name };
        }

        public void SaveProxyServerInfo( ProxyServerInfo info )
        {
            m_infos.Save( info.ProxyServerName, info );
        }
    }
}
