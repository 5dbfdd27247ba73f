using System;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.RemoteCommands;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;

namespace Deadline.Monitor
{
    /// <summary>
    /// The Monitor program's base instance: it keeps the command line, listens for commands from this machine and
    /// passes a shutdown on to whoever runs the Monitor's loop.
    /// </summary>
    public class MonitorManager : DeadlineApplicationManager
    {
        private static MonitorManager m_instance;
        private RemoteCommandListener m_listener;

        private MonitorManager() : base( Monitor )
        {
        }

        public static MonitorManager GetInstance()
        {
            return m_instance ??= new MonitorManager();
        }

        /// <summary>
        /// Raised when the Monitor is told to stop: a termination signal, or "-shutdown" from another Monitor.
        /// </summary>
        public event Action ShutdownRequested;

        /// <summary>
        /// The command line that the Monitor was started with; the scripted UI reads its options here.
        /// </summary>
        public CommandLineParser CommandLineArgs { get; private set; }

        public void Initialize( CommandLineParser commandLine )
        {
            CommandLineArgs = commandLine;
        }

        /// <summary>
        /// Listens for commands on the Monitor port (on a free one when that is taken, as under -new) and records
        /// the port and this process in the client settings, where "-shutdown" finds them.
        /// </summary>
        public void StartThreads()
        {
            m_listener = new RemoteCommandListener( DeadlineConfig.GetMonitorListeningPort(), HandleCommand );
            DeadlineConfig.SetMonitorListeningPort( m_listener.Port );
            DeadlineConfig.SetMonitorProcessID( Environment.ProcessId );
        }

        public void Shutdown( bool unused )
        {
            ShutdownRequested?.Invoke();
        }

        /// <summary>
        /// "-shutdown" sends ShutdownLauncher to the Monitor port; it shuts this Monitor down.
        /// </summary>
        private string HandleCommand( RemoteCommandType command, string data )
        {
            if( command != RemoteCommandType.ShutdownLauncher )
            {
                return "Unknown command: " + command + " " + data;
            }
            Trace2.WriteLine( "The Monitor was asked to shut down" );
            Shutdown( true );
            return "The Monitor is shutting down";
        }
    }
}
