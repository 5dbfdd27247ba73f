using Deadline.Applications;
using Deadline.Configuration;
using Deadline.StorageDB.RepositoryConnect;

namespace Deadline.Sandbox
{
    /// <summary>
    /// The sandbox program's base instance: its connection to the repository, directly or through a Remote
    /// Connection Server, unless it is standalone.
    /// </summary>
    public class SandboxManager : DeadlineApplicationManager
    {
        public SandboxManager( string region, bool standalone ) : base( Sandbox )
        {
            Region = region;
            Standalone = standalone;
        }

        public string Region { get; }

        public bool Standalone { get; }

        /// <summary>
        /// The Remote Connection Server that the repository is read through (-proxy); null for a direct connection.
        /// </summary>
        public RemoteConnectionServerClient RemoteConnection { get; private set; }

        public override void Connect( RepositoryConnectionSettings settings, bool unused )
        {
            if( settings.ConnectionType != ConnectionType.Proxy )
            {
                base.Connect( settings, unused );
                return;
            }
            Disconnect();
            RemoteConnection = new RemoteConnectionServerClient( settings.Target );
        }
    }
}
