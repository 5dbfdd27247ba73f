using System.Net.Sockets;

namespace Deadline.RemoteCommands
{
    /// <summary>
    /// A program's command listener on this machine (see RemoteCommandListener), answering each received line
    /// with what HandleMessage returns.
    /// </summary>
    public abstract class ListenerThread
    {
        private RemoteCommandListener m_listener;

        /// <summary>
        /// The timeout is kept for the callers; a command is one line, read as it comes.
        /// </summary>
        protected ListenerThread( int timeoutMs )
        {
        }

        public int Port => m_listener?.Port ?? 0;

        /// <summary>
        /// Starts listening on a free port.
        /// </summary>
        public void Initialize()
        {
            m_listener = new RemoteCommandListener( 0, ( command, data ) => HandleMessage( string.IsNullOrEmpty( data ) ? command.ToString() : command + " " + data, null, out bool closeSocket ) );
        }

        public void Shutdown()
        {
            m_listener?.Dispose();
        }

        protected abstract string HandleMessage( string message, Socket socket, out bool closeSocket );
    }
}
