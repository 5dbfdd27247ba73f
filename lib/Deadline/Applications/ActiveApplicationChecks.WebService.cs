using Deadline.Configuration;
using FranticX.Net;

namespace Deadline.Applications
{
    public static partial class ActiveApplicationChecks
    {
        /// <summary>
        /// Whether a web service runs on this machine: its recorded port is listened on and its recorded process is
        /// alive.
        /// </summary>
        public static bool CheckIfWebServiceIsActive()
        {
            return SocketUtils.IsSocketInUse( DeadlineConfig.GetWebServiceListeningPort() ) && IsProcessAlive( DeadlineConfig.GetWebServiceProcessID() );
        }
    }
}
