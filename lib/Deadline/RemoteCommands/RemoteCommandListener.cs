using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using FranticX.Diagnostics;

namespace Deadline.RemoteCommands
{
    /// <summary>
    /// A program's listener for commands from this machine: each connection sends one command line, which the
    /// handler answers with the text sent back.
    /// </summary>
    public class RemoteCommandListener : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly Func<RemoteCommandType, string, string> m_handler;
        private readonly Thread m_thread;

        /// <summary>
        /// Listens on the port, or on a free one when it is 0 or taken.
        /// </summary>
        public RemoteCommandListener( int port, Func<RemoteCommandType, string, string> handler )
        {
            m_handler = handler;
            try
            {
                // Bound to loopback only, so only this machine can connect. A negative port
                // becomes 0, which lets the system pick a free port.
                m_listener = new TcpListener( IPAddress.Loopback, Math.Max( 0, port ) );
                m_listener.Start();
            }
            catch( SocketException ) when( port > 0 )
            {
                // Reached only when a specific port was asked for. A failure on port 0 is not
                // caught here.
                m_listener = new TcpListener( IPAddress.Loopback, 0 );
                m_listener.Start();
            }
            // This is the port actually bound, which differs from the one asked for after port 0
            // or the fallback.
            Port = ( (IPEndPoint)m_listener.LocalEndpoint ).Port;
            // A background thread, so it does not keep the process alive.
            m_thread = new Thread( Listen ) { IsBackground = true, Name = "RemoteCommandListener" };
            m_thread.Start();
        }

        public int Port { get; }

        private void Listen()
        {
            while( true )
            {
                TcpClient client;
                try
                {
                    // Dispose stops the listener, which makes this throw and ends the thread.
                    client = m_listener.AcceptTcpClient();
                }
                catch( Exception e ) when( e is SocketException || e is ObjectDisposedException || e is InvalidOperationException )
                {
                    return;
                }
                try
                {
                    using( client )
                    using( NetworkStream stream = client.GetStream() )
                    using( StreamReader reader = new StreamReader( stream ) )
                    using( StreamWriter writer = new StreamWriter( stream ) { AutoFlush = true } )
                    {
                        // Exactly one line is read per connection. The reply is written once, and
                        // then the connection closes.
                        RemoteCommandUtils.SplitCommand( reader.ReadLine(), out RemoteCommandType command, out string data );
                        // A null reply is sent as an empty one.
                        writer.Write( m_handler( command, data ) ?? "" );
                    }
                }
                catch( Exception e )
                {
                    // A failing client or handler is only logged, and the loop goes on to the next
                    // connection.
                    Trace2.WriteLine( "Remote command failed: " + e.Message );
                }
            }
        }

        public void Dispose()
        {
            // Only stops accepting, and the listener thread is not waited for.
            m_listener.Stop();
        }
    }
}
