using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Launcher;
using Deadline.RemoteCommands;
using FranticX.Applications.Consoles;
using FranticX.Collections;
using FranticX.Net;

using Xunit;

namespace Program.Tests
{
    public class LauncherTests : TestEnvironment
    {
        /// <summary>
        /// The parser knows only these flags and the -slavenames setting, so each test can pass
        /// only these arguments.
        /// </summary>
        private static CommandLineParser Parse( params string[] args )
        {
            CommandLineParser parser = new CommandLineParser( CommandLineParserErrorMode.Exception );
            foreach( string flag in new[] { "-nogui", "-daemon", "-noslave", "-slave", "-pulse", "-balancer", "-monitor", "-webservice", "-rcs", "-proxyserver", "-licenseforwarder" } )
            {
                parser.AddFlag( flag, "" );
            }
            parser.AddSetting( "-slavenames", "" );
            parser.ParseArguments( args );
            return parser;
        }

        /// <summary>
        /// Each program comes back as its name followed by its arguments; joining them gives one
        /// comparable string per program.
        /// </summary>
        private static string[] Programs( params string[] args )
        {
            return Launcher.GetProgramsToStart( Parse( args ) ).Select( p => string.Join( " ", p ) ).ToArray();
        }

        [Fact]
        public void FlagsChooseThePrograms()
        {
            // "a, b" gives one worker launcher per name with the space after the comma trimmed,
            // -proxyserver starts deadlinercs, and -nogui reaches only the worker and Pulse.
            Assert.Equal( new[] { "deadlineworkerlauncher -nogui -name a", "deadlineworkerlauncher -nogui -name b", "deadlinepulse -nogui", "deadlinercs" },
                Programs( "-nogui", "-slave", "-slavenames", "a, b", "-pulse", "-proxyserver" ) );
            Assert.Equal( new[] { "deadlinebalancer", "deadlinemonitor", "deadlinewebservice", "deadlinelicenseforwarder" },
                Programs( "-balancer", "-monitor", "-webservice", "-licenseforwarder" ) );
            Assert.Empty( Programs() );

            // The setting stays for the rest of this test, so the earlier assertions run without
            // it and these run with it. -daemon alone then starts one unnamed worker, -noslave
            // suppresses it, and an explicit -slave still adds one.
            DeadlineConfig.SetConfigValue( "LaunchSlaveAtStartup", "true" );
            Assert.Equal( new[] { "deadlineworkerlauncher -nogui" }, Programs( "-daemon" ) );
            Assert.Empty( Programs( "-noslave" ) );
            Assert.Single( Programs( "-noslave", "-slave" ) );
        }

        [Fact]
        public void ListeningLauncherStopsTheWorkerAndThenItself()
        {
            RemoteCommandType received = RemoteCommandType.Unknown;
            // Port 0 lets the listener take any free port; the handler records which command
            // reached the worker's port.
            using( RemoteCommandListener worker = new RemoteCommandListener( 0, ( command, data ) => { received = command; return ""; } ) )
            {
                // The launcher finds the worker through this stored port, so it is set before the
                // launcher starts.
                DeadlineConfig.SetSlaveListeningPort( "", worker.Port );
                Launcher launcher = new Launcher();
                launcher.StartLauncher( "deadlinelauncher", Parse(), true );
                // The recorded launcher ID is this test's own process, so the launcher runs
                // in-process here.
                Assert.Equal( Environment.ProcessId, DeadlineConfig.GetLauncherProcessID() );
                int port = DeadlineConfig.GetLauncherLocalListeningPort();

                // ShutdownSlave reaches the worker as a plain Shutdown command, and the launcher
                // replies with one message.
                RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.ShutdownSlave, RemoteCommandTimeout.LongOperation, out MessageCollection messages, out _ );
                Assert.Equal( RemoteCommandType.Shutdown, received );
                Assert.StartsWith( "Shut down Worker", messages.Single() );
                // With no Pulse running, the launcher replies with a message instead of failing.
                RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.ShutdownPulse, RemoteCommandTimeout.LongOperation, out messages, out _ );
                Assert.Equal( "No Pulse to shutdown", messages.Single() );

                // ShutdownLauncher must stop the launcher and release its listening port.
                RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.ShutdownLauncher, RemoteCommandTimeout.LongOperation, out messages, out _ );
                Assert.False( launcher.IsRunning );
                Assert.False( SocketUtils.IsSocketInUse( DeadlineConfig.GetLauncherListeningPort() ) );
            }
        }

        [Fact]
        public void ServiceStartsTheLauncherAndItsWorkerAndStopsThemOnSigterm()
        {
            // With no launcher running, -shutdown reports that rather than failing.
            Assert.Contains( "No Launcher to shutdown", RunProgram( "deadlinelauncher", "-shutdown" ).Output );
            UseRepository();
            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinelauncherservice" ), "-nogui -slave" ) { WorkingDirectory = Root };
            using( Process service = Process.Start( info ) )
            {
                // Polls up to 600 times at 100 ms, about a minute, until the worker answers on its
                // port.
                for( int i = 0; i < 600 && !ActiveApplicationChecks.CheckIfSlaveIsActive( null, "", DeadlineConfig.GetSlaveListeningPort( "" ) ); i++ )
                {
                    Thread.Sleep( 100 );
                }
                // Both IDs are read while the processes run, so they can be checked after the
                // service exits.
                int launcher = DeadlineConfig.GetLauncherProcessID(), worker = DeadlineConfig.GetSlaveProcessID( "" );
                bool started = ActiveApplicationChecks.IsProcessAlive( worker );

                Process.Start( "kill", "-TERM " + service.Id ).WaitForExit();
                Assert.True( service.WaitForExit( 60000 ) );
                // Asserted only after the service is stopped, so a failed start still ends the
                // service rather than leaving it running.
                Assert.True( started );
                Assert.False( ActiveApplicationChecks.IsProcessAlive( worker ) );
                Assert.False( ActiveApplicationChecks.IsProcessAlive( launcher ) );
            }
        }
    }
}
