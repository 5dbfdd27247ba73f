using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FranticX.Net
{
    public static partial class NetUtils
    {
        /// <summary>
        /// This machine's first IPv4 address that is not the loopback one (the loopback one when it has none).
        /// </summary>
        public static IPAddress GetIPAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where( n => n.OperationalStatus == OperationalStatus.Up )
                .SelectMany( n => n.GetIPProperties().UnicastAddresses )
                .Select( a => a.Address )
                .FirstOrDefault( a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback( a ) ) ?? IPAddress.Loopback;
        }
    }
}
