using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Slaves;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The programs' windows, on a display server of the test's own (Xvfb); the test reads and works them through Tk's
    /// "send", as another Tk program on the display can.
    /// </summary>
    public class WindowTests : TestEnvironment
    {
        private readonly Process m_display;
        private readonly List<Process> m_programs = new List<Process>();

        public WindowTests()
        {
            // -displayfd 1 makes Xvfb print its display number once it is ready. ReadLine blocks
            // until then, so DISPLAY is set before any program starts.
            m_display = Process.Start( new ProcessStartInfo( "Xvfb", "-displayfd 1 -screen 0 1024x768x24" ) { RedirectStandardOutput = true } );
            Environment.SetEnvironmentVariable( "DISPLAY", ":" + m_display.StandardOutput.ReadLine() );
        }

        public override void Dispose()
        {
            // Kill(true) takes the whole process tree, including the Worker and Pulse that a
            // Launcher starts.
            m_programs.FindAll( p => !p.HasExited ).ForEach( p => p.Kill( true ) );
            m_display.Kill();
            m_display.WaitForExit();
            base.Dispose();
        }

        private Process Start( string name, params string[] args )
        {
            // Programs run in the work folder, so relative file names resolve there.
            Process program = Process.Start( new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, name ), args ) { WorkingDirectory = WorkPath( "" ) } );
            m_programs.Add( program );
            return program;
        }

        /// <summary>
        /// Runs the Tcl command in the named window until what it answers contains the text; returns the answer.
        /// </summary>
        private static string Send( string window, string command, string expected = "" )
        {
            // Retries every 500 ms for up to 60 seconds. A send to a window not yet registered
            // exits non-zero and is retried.
            for( DateTime until = DateTime.Now.AddSeconds( 60 ); ; Thread.Sleep( 500 ) )
            {
                ProcessStartInfo info = new ProcessStartInfo( "python3" ) { RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add( "-c" );
                // The helper's own Tk root is withdrawn so it shows no window; it only relays the
                // send.
                info.ArgumentList.Add( "import sys, tkinter\nroot = tkinter.Tk()\nroot.withdraw()\nprint(root.tk.call('send', sys.argv[1], sys.argv[2]))" );
                info.ArgumentList.Add( window );
                info.ArgumentList.Add( command );
                using Process python = Process.Start( info );
                string answer = python.StandardOutput.ReadToEnd();
                python.WaitForExit();
                // && binds tighter than ||, so once time is up the last answer is asserted
                // whatever it was. The default empty text matches any answer, so it then only
                // waits for one send to succeed.
                if( python.ExitCode == 0 && answer.Contains( expected ) || DateTime.Now > until )
                {
                    Assert.Contains( expected, answer );
                    return answer;
                }
            }
        }

        private static void Close( string window )
        {
            // The close handler runs from "after idle", so the send gets its reply before the
            // window goes.
            Send( window, "after idle [wm protocol . WM_DELETE_WINDOW]" );
        }

        private static void AssertExits( Process program, int code )
        {
            Assert.True( program.WaitForExit( 60000 ) );
            Assert.Equal( code, program.ExitCode );
        }

        [Fact]
        public void MonitorListsTheJobsAsTheyAreSubmittedAndTheirTasksAndClosesOnShutdown()
        {
            UseRepository();
            WorkFile( "plugin.info", "Executable=/bin/true" );
            string first = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-3" );
            Process monitor = Start( "deadlinemonitor" );
            // Waits until the first job's ID shows in the jobs list.
            Send( "deadlinemonitor", ".jobs children {}", first );
            string second = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "Name=second" );
            Assert.Contains( "second", Send( "deadlinemonitor", ".jobs item " + second + " -values", second ) );
            Send( "deadlinemonitor", ".jobs selection set " + first );
            // Frames 1-3 make three tasks, with IDs 0 1 2.
            Send( "deadlinemonitor", ".tasks children {}", "0 1 2" );
            Assert.Equal( 0, RunProgram( "deadlinemonitor", "-shutdown" ).Code );
            AssertExits( monitor, 0 );
        }

        [Fact]
        public void MonitorWithoutRepositoryShowsTheConfigurationErrorThenExits()
        {
            Process monitor = Start( "deadlinemonitor" );
            Send( "deadlinemessage", ".text cget -text", "No repository is set" );
            // Destroying the message window ends the Monitor with exit code 1.
            Send( "deadlinemessage", "after idle {destroy .}" );
            AssertExits( monitor, 1 );
        }

        [Fact]
        public void WorkerShowsItsRenderingAndStopsWhenItsWindowCloses()
        {
            UseRepository();
            WorkFile( "plugin.info", "Executable=/bin/echo" );
            SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "Name=shown" );
            Process worker = Start( "deadlineworker" );
            Send( "deadlineworker", ".log get 1.0 end", "Task 0 of job \"shown\" completed" );
            Assert.Contains( "Idle", Send( "deadlineworker", ".status cget -text", "Status:  Idle" ) );
            Close( "deadlineworker" );
            AssertExits( worker, 0 );
            // Closing the window records the Worker as Stopped.
            Assert.Equal( SlaveStatus.Stopped, OpenRepository().SlaveStorage.GetSlaveInfo( FranticX.Environment2.CleanMachineName ).Status );
        }

        [Fact]
        public void PulseShowsItsStatusAndStopsWhenItsWindowCloses()
        {
            UseRepository();
            Process pulse = Start( "deadlinepulse" );
            Send( "deadlinepulse", ".status cget -text", "Status:  Running\nPrimary: True" );
            Close( "deadlinepulse" );
            AssertExits( pulse, 0 );
        }

        [Fact]
        public void BalancerShowsItsStatusAndIsRecordedStoppingAfterShutdown()
        {
            UseRepository();
            Process balancer = Start( "deadlinebalancer" );
            Send( "deadlinebalancer", ".status cget -text", "Status:  Running\nPrimary: True" );
            Assert.Equal( 0, RunProgram( "deadlinebalancer", "-shutdown" ).Code );
            AssertExits( balancer, 0 );
            // After -shutdown the Balancer is recorded as Stopping, not Stopped.
            Assert.Equal( BalancerStatus.Stopping, OpenRepository().BalancerStorage.Infos.Get( FranticX.Environment2.CleanMachineName ).Status );
        }

        [Fact]
        public void LauncherStartsAWorkerAndThePulseAndShutsAllDown()
        {
            UseRepository();
            Process launcher = Start( "deadlinelauncher" );
            Send( "deadlinelauncher", ".worker invoke" );
            Send( "deadlinelauncher", ".pulse invoke" );
            Send( "deadlineworker", ".status cget -text", "Idle" );
            Send( "deadlinepulse", ".status cget -text", "Running" );
            // Run after idle so the send gets its reply before the Launcher and its programs exit.
            Send( "deadlinelauncher", "after idle {.shutdownall invoke}" );
            // The programs end at once: the Launcher waits 30 seconds for one that stays.
            Assert.True( launcher.WaitForExit( 25000 ) );
            Assert.Equal( SlaveStatus.Stopped, OpenRepository().SlaveStorage.GetSlaveInfo( FranticX.Environment2.CleanMachineName ).Status );
        }
    }
}
