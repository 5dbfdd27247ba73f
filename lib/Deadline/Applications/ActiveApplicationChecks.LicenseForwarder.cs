using Deadline.Configuration;
using FranticX.Net;

namespace Deadline.Applications
{
    public static partial class ActiveApplicationChecks
    {
        /// <summary>
        /// Whether a licence forwarder runs on this machine: its recorded port is listened on and its recorded
        /// process is alive.
        /// </summary>
        public static bool CheckIfLicenseForwarderIsActive()
        {
            return SocketUtils.IsSocketInUse( DeadlineConfig.GetLicenseForwarderListeningPort() )
                && IsProcessAlive( DeadlineConfig.GetLicenseForwarderProcessID() );
        }
    }
}
