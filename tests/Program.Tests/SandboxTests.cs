using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.RemoteCommands;
using DeadlineCommand;
using FranticX.Collections;
using FranticX.Net;

using Xunit;

namespace Program.Tests
{
    public class SandboxTests : TestEnvironment
    {
        private string Send( int port, RemoteCommandType command, string data = null )
        {
            // Fails the test if the command is not delivered; the reply messages are joined with
            // '\n'.
            Assert.True( RemoteCommandUtils.SendLocalCommandToApplication( port, command, data, out MessageCollection messages, out ExceptionCollection errors ) );
            return string.Join( "\n", messages );
        }

        [Fact]
        public void SandboxRendersTasksAnswersBadCommandsAndShutsDown()
        {
            // A socket that is not a number is an error, but starting with no arguments exits 0.
            var invalid = RunProgram( "deadlinesandbox", "-socket", "abc" );
            Assert.Contains( "Invalid socket 'abc'", invalid.Output );
            Assert.NotEqual( 0, invalid.Code );
            Assert.Equal( 0, RunProgram( "deadlinesandbox" ).Code );
            // -proxy points at a free port with nothing listening, so connecting to the RCS fails.
            var noServer = RunProgram( "deadlinesandbox", "-socket", "1", "-proxy", "127.0.0.1:" + FreePort() );
            Assert.Contains( "Could not connect to the Remote Connection Server", noServer.Output );
            Assert.NotEqual( 0, noServer.Code );

            UseRepository();
            // The command prints its frame range and exits with 4. The reply gives the exit code,
            // then the output.
            WorkFile( "plugin.info", "Executable=/bin/sh", "Arguments=-c \"echo frames <STARTFRAME> to <ENDFRAME>; exit 4\"" );
            WorkFile( "job.info", "Plugin=CommandLine", "Frames=5-6" );
            string output = Capture( () => DeadlineCommandApp.Run( new[] { "job.info", "plugin.info" } ) ).Output;
            string id = output.Split( '\n' ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 ).Trim();

            int port = FreePort();
            Process sandbox = Process.Start( Path.Combine( AppContext.BaseDirectory, "deadlinesandbox" ), new[] { "-socket", port.ToString(), "-repository", RepositoryFolder } );
            try
            {
                // Waits up to 200 × 100 ms, about 20 s, for the sandbox to listen.
                for( int i = 0; i < 200 && !SocketUtils.IsSocketInUse( port ); i++ )
                {
                    Thread.Sleep( 100 );
                }
                // With frames 5-6, task 0 covers frame 5 alone.
                Assert.Equal( "4\nframes 5 to 5", Send( port, RemoteCommandType.RenderTask, id + " 0" ) );
                // There is no task 7, so the exit code field is -1.
                Assert.StartsWith( "-1\n", Send( port, RemoteCommandType.RenderTask, id + " 7" ) );
                Assert.Contains( "No job \"nosuchjob\"", Send( port, RemoteCommandType.RenderTask, "nosuchjob 0" ) );
                // The sandbox does not handle SetLastTaskAction.
                Assert.StartsWith( "Unknown command", Send( port, RemoteCommandType.SetLastTaskAction, "StopSlave" ) );
                Assert.Equal( "Sandbox shutting down", Send( port, RemoteCommandType.Shutdown ) );
                Assert.True( sandbox.WaitForExit( 30000 ) );
                Assert.Equal( 0, sandbox.ExitCode );
            }
            finally
            {
                // Ends the sandbox if an assertion failed before it shut down.
                if( !sandbox.HasExited )
                {
                    sandbox.Kill();
                }
            }
        }
    }
}
