/*
 * Sends a command line to a program listening on the loopback address and gathers its reply lines,
 * and splits such a line back into its command and data. The two shorter overloads pass null data
 * to the full one, which writes the line, then reads until the listener closes the connection.
 * SplitCommand reads the "Command data" form that the sender writes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using FranticX.Collections;

namespace Deadline.RemoteCommands
{
    /// <summary>
    /// Sends a command to a program's listener on this machine: one line, "Command[ data]", answered by the
    /// listener's message lines.
    /// </summary>
    public static class RemoteCommandUtils
    {
        public static bool SendLocalCommandToApplication( int port, RemoteCommandType command, out MessageCollection messages, out ExceptionCollection exceptions )
        {
            return SendLocalCommandToApplication( port, command, null, out messages, out exceptions );
        }

        public static bool SendLocalCommandToApplication( int port, RemoteCommandType command, RemoteCommandTimeout timeout, out MessageCollection messages, out ExceptionCollection exceptions )
        {
            // The enum value is the timeout in milliseconds; LongOperation gives a 120000 ms
            // receive timeout.
            return SendLocalCommandToApplication( port, command, null, out messages, out exceptions, (int)timeout );
        }

        public static bool SendLocalCommandToApplication( int port, RemoteCommandType command, string data, out MessageCollection messages, out ExceptionCollection exceptions, int timeout = 0 )
        {
            messages = new MessageCollection();
            exceptions = new ExceptionCollection();
            // A ReceiveTimeout of 0, the default, makes reads wait with no limit.
            using( TcpClient client = new TcpClient() { ReceiveTimeout = timeout } )
            {
                // Nothing listening on the port is thrown to the caller; a failure after connecting is collected.
                client.Connect( IPAddress.Loopback, port );
                try
                {
                    using( NetworkStream stream = client.GetStream() )
                    using( StreamReader reader = new StreamReader( stream ) )
                    using( StreamWriter writer = new StreamWriter( stream ) { AutoFlush = true } )
                    {
                        writer.WriteLine( string.IsNullOrEmpty( data ) ? command.ToString() : command + " " + data );
                        // ReadLine returns null only when the listener closes its side. A timeout
                        // throws IOException instead, so false can come back with some lines
                        // already in messages.
                        for( string line = reader.ReadLine(); line != null; line = reader.ReadLine() )
                        {
                            messages.Add( line );
                        }
                    }
                    // True means the line was sent and the reply read to its end, not that the
                    // command did anything.
                    return true;
                }
                catch( Exception e ) when( e is IOException || e is SocketException )
                {
                    exceptions.Add( e );
                    return false;
                }
            }
        }

        /// <summary>
        /// Splits a received line into its command (Unknown when it names none) and its data.
        /// </summary>
        public static void SplitCommand( string message, out RemoteCommandType command, out string data )
        {
            // The limit of 2 keeps any spaces inside the data. An empty or null message gives
            // Unknown and "".
            string[] parts = ( message ?? "" ).Trim().Split( ' ', 2 );
            // Enum.TryParse also accepts numbers such as "3", so the int check rejects them; only
            // names match, ignoring case. "shutdownpulse now" gives ShutdownPulse with data "now".
            if( !Enum.TryParse( parts[0], true, out command ) || int.TryParse( parts[0], out _ ) )
            {
                command = RemoteCommandType.Unknown;
            }
            data = parts.Length > 1 ? parts[1] : "";
        }
    }
}
