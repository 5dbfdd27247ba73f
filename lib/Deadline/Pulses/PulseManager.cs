using Deadline.Applications;
using FranticX.Applications.Consoles;

namespace Deadline.Pulses
{
    /// <summary>
    /// The Pulse program's base instance: it owns the Pulse and carries out its shutdown.
    /// </summary>
    public class PulseManager : RepositoryDaemonManager<Pulse>
    {
        private static PulseManager m_instance;

        private PulseManager() : base( DeadlineApplication.Pulse )
        {
        }

        public static PulseManager GetInstance()
        {
            return m_instance ??= new PulseManager();
        }

        /// <summary>
        /// The Pulse; null until Initialize.
        /// </summary>
        public new Pulse Pulse => Daemon;

        /// <summary>
        /// Creates the Pulse, which starts listening for commands on this machine (under the startup lock, so that a
        /// second Pulse sees it).
        /// </summary>
        public void Initialize( CommandLineParser parser )
        {
            Daemon = new Pulse( this );
        }

        public void ShutdownPulse()
        {
            ShutdownDaemon();
        }

        public void RegisterPulseLog( DeadlineLog log )
        {
            RegisterLog( log );
        }
    }
}
