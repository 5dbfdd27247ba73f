using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Deadline.Configuration;
using Deadline.IO;
using Deadline.RemoteCommands;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;
using FranticX.Interop;
using FranticX.Net;

namespace Deadline.Launcher
{
    /// <summary>
    /// The Launcher: it starts the suite's programs that its command line names, from the client's bin folder,
    /// and listens for the commands from this machine that stop them, or itself.
    /// </summary>
    public class Launcher
    {
        private static Launcher m_launcher;
        private RemoteCommandListener m_listener;
        private RemoteCommandListener m_localListener;

        public bool IsRunning { get; private set; }

        public static void RegisterLauncher( Launcher launcher )
        {
            m_launcher = launcher;
        }

        public static Launcher GetLauncher()
        {
            return m_launcher;
        }

        public static bool HasLauncher()
        {
            return m_launcher != null;
        }

        /// <summary>
        /// When no other Launcher runs (startLauncher), listens on the Launcher's ports and records them and this
        /// process in the client settings; either way starts the programs that the command line names.
        /// </summary>
        public void StartLauncher( string exePath, CommandLineParser parser, bool startLauncher )
        {
            if( startLauncher )
            {
                m_listener = new RemoteCommandListener( DeadlineConfig.GetLauncherListeningPort(), HandleCommand );
                m_localListener = new RemoteCommandListener( 0, HandleCommand );
                DeadlineConfig.SetLauncherListeningPort( m_listener.Port );
                DeadlineConfig.SetLauncherLocalListeningPort( m_localListener.Port );
                DeadlineConfig.SetLauncherProcessID( Environment.ProcessId );
                IsRunning = true;
                Trace2.WriteLine( "Launcher listening on port " + m_listener.Port + ", local port " + m_localListener.Port );
            }
            else
            {
                Trace2.WriteLine( "Another Launcher is already running" );
            }
            if( parser.GetFlag( "-upgrade" ) )
            {
                Trace2.WriteLine( "No upgrade is available: the repository holds no newer client" );
            }
            foreach( string[] program in GetProgramsToStart( parser ) )
            {
                try
                {
                    Process.Start( Path.Combine( DeadlineClientPath.DeadlineClientBin, program[0] ), program.Skip( 1 ) ).Dispose();
                    Trace2.WriteLine( "Started " + string.Join( " ", program ) );
                }
                catch( Exception e )
                {
                    Trace2.WriteLine( "Could not start " + program[0] + ": " + e.Message );
                }
            }
        }

        /// <summary>
        /// The programs that the command line names, each as its file in the bin folder and its arguments: the
        /// Worker (through deadlineworkerlauncher) for -slave, or when the client settings say to start it with the
        /// Launcher and -noslave is not given, once for each name of -slavenames; -pulse, -balancer, -monitor,
        /// -webservice, -rcs (or -proxyserver) and -licenseforwarder. Headless, those with a user interface get
        /// -nogui.
        /// </summary>
        public static List<string[]> GetProgramsToStart( CommandLineParser parser )
        {
            string[] nogui = parser.GetFlag( "-nogui" ) || parser.GetFlag( "-daemon" ) ? new[] { "-nogui" } : new string[0];
            List<string[]> programs = new List<string[]>();
            if( parser.GetFlag( "-slave" ) || ( DeadlineConfig.GetLaunchSlaveAtStartup() && !parser.GetFlag( "-noslave" ) ) )
            {
                string[] names = ( parser.GetSetting( "-slavenames" ) ?? "" ).Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries );
                if( names.Length == 0 )
                {
                    programs.Add( [ "deadlineworkerlauncher", ..nogui ] );
                }
                foreach( string name in names )
                {
                    programs.Add( [ "deadlineworkerlauncher", ..nogui, "-name", name ] );
                }
            }
            if( parser.GetFlag( "-pulse" ) )
            {
                programs.Add( [ "deadlinepulse", ..nogui ] );
            }
            if( parser.GetFlag( "-balancer" ) )
            {
                programs.Add( [ "deadlinebalancer", ..nogui ] );
            }
            if( parser.GetFlag( "-monitor" ) )
            {
                programs.Add( [ "deadlinemonitor", ..nogui ] );
            }
            if( parser.GetFlag( "-webservice" ) )
            {
                programs.Add( [ "deadlinewebservice" ] );
            }
            if( parser.GetFlag( "-rcs" ) || parser.GetFlag( "-proxyserver" ) )
            {
                programs.Add( [ "deadlinercs" ] );
            }
            if( parser.GetFlag( "-licenseforwarder" ) )
            {
                programs.Add( [ "deadlinelicenseforwarder" ] );
            }
            return programs;
        }

        /// <summary>
        /// Stops listening, which ends the Launcher; the programs it started go on.
        /// </summary>
        public void ExitLauncher()
        {
            m_listener?.Dispose();
            m_localListener?.Dispose();
            IsRunning = false;
        }

        private string HandleCommand( RemoteCommandType command, string data )
        {
            switch( command )
            {
                case RemoteCommandType.ShutdownSlave:
                    return string.Join( Environment.NewLine, DeadlineConfig.GetSlaveConfigNames().Select( name =>
                        StopProgram( "Worker '" + DeadlineConfig.GetSlaveNameFromConfigName( name ) + "'", DeadlineConfig.GetSlaveListeningPort( name ), DeadlineConfig.GetSlaveProcessID( name ), RemoteCommandType.Shutdown ) ) );
                case RemoteCommandType.ShutdownPulse:
                    return StopProgram( "Pulse", DeadlineConfig.GetPulseLocalListeningPort(), DeadlineConfig.GetPulseProcessID(), RemoteCommandType.ShutdownLocalPulse );
                case RemoteCommandType.ShutdownBalancer:
                    return StopProgram( "Balancer", DeadlineConfig.GetBalancerListeningPort(), DeadlineConfig.GetBalancerProcessID(), RemoteCommandType.BalancerStop );
                case RemoteCommandType.ShutdownMonitor:
                    return StopProgram( "Monitor", DeadlineConfig.GetMonitorListeningPort(), DeadlineConfig.GetMonitorProcessID(), RemoteCommandType.ShutdownLauncher );
                case RemoteCommandType.ShutdownRemoteConnectionServer:
                    return StopProgram( "Remote Connection Server", DeadlineConfig.GetRemoteConnectionServerListeningPort(), DeadlineConfig.GetRemoteConnectionServerProcessID(), RemoteCommandType.RCS_ShutdownRequest );
                case RemoteCommandType.ShutdownLicenseForwarder:
                    // It takes no commands: a termination signal ends it, as it ends one started in a terminal.
                    return StopProgram( "License Forwarder", DeadlineConfig.GetLicenseForwarderListeningPort(), DeadlineConfig.GetLicenseForwarderProcessID(), RemoteCommandType.Unknown );
                case RemoteCommandType.ShutdownWebService:
                    return StopProgram( "Web Service", DeadlineConfig.GetWebServiceListeningPort(), DeadlineConfig.GetWebServiceProcessID(), RemoteCommandType.Unknown );
                case RemoteCommandType.ShutdownLauncher:
                    Trace2.WriteLine( "The Launcher was asked to shut down" );
                    ExitLauncher();
                    return "The Launcher is shutting down";
                default:
                    return "Unknown command: " + command + " " + data;
            }
        }

        /// <summary>
        /// Stops a program as its own "-shutdown" does: sends the command to the port that it listens on (or, for
        /// Unknown, the termination signal to its process), then waits up to 30 seconds for its process, and kills it
        /// if it is still there.
        /// </summary>
        private static string StopProgram( string name, int port, int processId, RemoteCommandType command )
        {
            if( !SocketUtils.IsSocketInUse( port ) )
            {
                return "No " + name + " to shutdown";
            }
            Trace2.WriteLine( "Shutting down " + name );
            if( command != RemoteCommandType.Unknown )
            {
                RemoteCommandUtils.SendLocalCommandToApplication( port, command, out _, out _ );
            }
            try
            {
                // Only a recorded process: an id of 0 would name this process's whole group.
                if( processId > 0 )
                {
                    if( command == RemoteCommandType.Unknown )
                    {
                        libc.Terminate( processId );
                    }
                    using( Process process = Process.GetProcessById( processId ) )
                    {
                        if( !process.WaitForExit( 30000 ) )
                        {
                            Trace2.WriteLine( name + " failed to exit after 30 seconds, killing it..." );
                            process.Kill();
                        }
                    }
                }
            }
            catch( Exception )
            {
            }
            return "Shut down " + name;
        }
    }
}
