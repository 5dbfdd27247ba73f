using Deadline.ProxyServer;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The remote connection servers' settings and status records, by machine name.
    /// </summary>
    public class ProxyServerStorage : InfoSettingsStorage<ProxyServerInfo, ProxyServerSettings, ProxyServerInfoSettings>
    {
        public ProxyServerStorage( MongoDatabase database ) : base( database, "ProxyServer" )
        {
        }

        /// <summary>
        /// The server's settings; new ones (not yet saved) when none are stored.
        /// </summary>
        public ProxyServerSettings GetProxyServerSettings( string name, bool invalidateCache = true )
        {
            return Settings.Get( name ) ?? new ProxyServerSettings { ProxyServerName = name };
        }

        public void SaveProxyServerSettings( ProxyServerSettings settings )
        {
            SaveSettings( settings );
        }

        /// <summary>
        /// The server's status record; a new one (not yet saved) when none is stored.
        /// </summary>
        public ProxyServerInfo GetProxyServerInfo( string name, bool invalidateCache = true )
        {
            return Infos.Get( name ) ?? new ProxyServerInfo { ProxyServerName = name };
        }

        public void SaveProxyServerInfo( ProxyServerInfo info )
        {
            Infos.Save( new[] { info } );
        }
    }
}
