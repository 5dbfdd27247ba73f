using Deadline.Applications;
using FranticX.Applications.Consoles;

namespace Deadline.Balancer
{
    /// <summary>
    /// The Balancer program's base instance: it owns the Balancer and carries out its shutdown.
    /// </summary>
    public class BalancerManager : RepositoryDaemonManager<Balancer>
    {
        private static BalancerManager m_instance;

        private BalancerManager() : base( DeadlineApplication.Balancer )
        {
        }

        public static BalancerManager GetInstance()
        {
            return m_instance ??= new BalancerManager();
        }

        /// <summary>
        /// The Balancer; null until Initialize.
        /// </summary>
        public new Balancer Balancer => Daemon;

        /// <summary>
        /// Creates the Balancer, which starts listening for commands on this machine (under the startup lock, so that
        /// a second Balancer sees it).
        /// </summary>
        public void Initialize( CommandLineParser parser )
        {
            Daemon = new Balancer( this );
        }

        /// <summary>
        /// Stops the Balancer, which reports itself Stopping while the repository is still connected.
        /// </summary>
        public void ShutdownBalancer()
        {
            ShutdownDaemon();
        }

        public void RegisterBalancerLog( DeadlineLog log )
        {
            RegisterLog( log );
        }
    }
}
