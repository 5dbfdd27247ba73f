using Deadline.Configuration;
using FranticX.Net;

namespace Deadline.Applications
{
    public static partial class ActiveApplicationChecks
    {
        /// <summary>
        /// Whether a Pulse runs on this machine: its recorded local port is listened on and its recorded process is
        /// alive.
        /// </summary>
        public static bool CheckIfPulseIsActive()
        {
            return SocketUtils.IsSocketInUse( DeadlineConfig.GetPulseLocalListeningPort() ) && IsProcessAlive( DeadlineConfig.GetPulseProcessID() );
        }

        /// <summary>
        /// Whether a Balancer runs on this machine: its recorded port is listened on and its recorded process is alive.
        /// </summary>
        public static bool CheckIfBalancerIsActive()
        {
            return SocketUtils.IsSocketInUse( DeadlineConfig.GetBalancerListeningPort() ) && IsProcessAlive( DeadlineConfig.GetBalancerProcessID() );
        }
    }
}
