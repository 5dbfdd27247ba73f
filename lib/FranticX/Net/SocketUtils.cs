using System.Net;
using System.Net.Sockets;

namespace FranticX.Net
{
    public static class SocketUtils
    {
        /// <summary>
        /// Whether a program on this machine listens on the port; false for a port of 0 or less.
        /// </summary>
        public static bool IsSocketInUse( int port )
        {
            if( port <= 0 )
            {
                return false;
            }
            using( TcpClient client = new TcpClient() )
            {
                try
                {
                    client.Connect( IPAddress.Loopback, port );
                    return true;
                }
                catch( SocketException e ) when( e.SocketErrorCode == SocketError.ConnectionRefused )
                {
                    return false;
                }
            }
        }
    }
}
