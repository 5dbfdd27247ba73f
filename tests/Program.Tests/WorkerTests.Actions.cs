using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.Configuration;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using Deadline.Slaves;
using FranticX.Collections;

using Xunit;

namespace Program.Tests
{
    public partial class WorkerTests
    {
        private static void WaitFor( Func<bool> condition )
        {
            // Polls every 100 ms for up to 30 seconds, then asserts the condition one last time.
            for( int i = 0; i < 300 && !condition(); i++ )
            {
                Thread.Sleep( 100 );
            }
            Assert.True( condition() );
        }

        /// <summary>
        /// Machine power actions are logged to power.log under DEADLINE_HOME; the tests check its
        /// last line.
        /// </summary>
        private static string PowerLog => File.ReadAllText( Path.Combine( Environment.GetEnvironmentVariable( "DEADLINE_HOME" ), "logs", "power.log" ) );

        [Fact]
        public void AfterTaskActionWaitsForTheCurrentTaskThenAsksTheMachine()
        {
            WorkFile( "slow.info", "Executable=/bin/sh", "Arguments=-c \"sleep 1\"" );
            string id = SubmitJob( "slow.info", "Plugin=CommandLine", "Frames=1-2" );
            Slave slave = StartSlave();
            slave.Initialize();
            var jobs = m_manager.DataController.JobStorage;
            // The action must arrive while a task renders, so waiting for it is tested.
            WaitFor( () => jobs.GetJobTasks( id )[0].Status == TaskStatus.Rendering );

            RemoteCommandUtils.SendLocalCommandToApplication( DeadlineConfig.GetSlaveListeningPort( "" ), RemoteCommandType.SetLastTaskAction, "ShutdownMachine", out MessageCollection messages, out ExceptionCollection errors );
            // The action waits for the current task, so no shutdown is requested yet.
            Assert.False( slave.ShutdownRequested );
            WaitFor( () => slave.ShutdownRequested );
            // After the current task the Worker takes no more; the second task stays queued.
            Assert.Equal( new[] { TaskStatus.Completed, TaskStatus.Queued }, jobs.GetJobTasks( id ).Select( t => t.Status ) );

            m_manager.ShutdownSlave();
            // The machine action is carried out on ShutdownSlave and logged with the machine name.
            Assert.EndsWith( " Shutdown " + Environment.MachineName, PowerLog.Trim() );
        }

        [Fact]
        public void ImmediateMachineActionStopsTheWorkerAtOnce()
        {
            Slave slave = StartSlave();
            // Setting a machine action while idle requests shutdown at once.
            slave.SlaveOnLastTaskComplete = SlaveOnLastTaskComplete.MachineSuspend;
            Assert.True( slave.ShutdownRequested );

            m_manager.ShutdownSlave();
            Assert.EndsWith( " Suspend " + Environment.MachineName, PowerLog.Trim() );
        }

        [Fact]
        public void RestartedWorkerRunsAsANewProcessUnderTheSameName()
        {
            string first = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1" );
            var jobs = OpenRepository().JobStorage;
            using( Process worker = Process.Start( new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlineworker" ), "-nogui" ) { RedirectStandardOutput = true } ) )
            {
                WaitFor( () => jobs.GetJob( first ).Status == JobStatus.Completed );
                Assert.Contains( "Sending Last Task action", RunProgram( "deadlineworker", "-nogui", "-aftertask", "RestartSlave" ).Output );
                Assert.True( worker.WaitForExit( 30000 ) );
                // The restart is done when a different process ID is registered and it listens on
                // a port.
                WaitFor( () => DeadlineConfig.GetSlaveProcessID( "" ) != worker.Id && DeadlineConfig.GetSlaveListeningPort( "" ) > 0 );
            }

            string second = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1" );
            WaitFor( () => jobs.GetJob( second ).Status == JobStatus.Completed );
            Assert.Contains( "Shutting down existing Worker", RunProgram( "deadlineworker", "-shutdown" ).Output );
        }

        [Fact]
        public void TwoConcurrentTakersNeverTakeTheSameTask()
        {
            string id = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-40" );
            ConcurrentBag<(string Task, string Job, string Worker)> taken = new ConcurrentBag<(string, string, string)>();
            // Each taker has its own repository connection, so the two race through separate
            // connections.
            Thread[] takers = new[] { "a", "b" }.Select( name => (name, OpenRepository().JobStorage) ).Select( taker => new Thread( () =>
            {
                for( Task task; ( task = taker.JobStorage.TakeNextTask( new SlaveSettings { Name = taker.name }, out Job job ) ) != null; )
                {
                    taken.Add( (task.ID, job.ID, taker.name) );
                }
            } ) ).ToArray();
            foreach( Thread taker in takers )
            {
                taker.Start();
            }
            foreach( Thread taker in takers )
            {
                taker.Join();
            }

            Task[] tasks = OpenRepository().JobStorage.GetJobTasks( id );
            // Every task was taken exactly once, under the name of the taker that got it.
            Assert.Equal( tasks.Select( t => (t.ID, id, t.SlaveName) ).OrderBy( t => t ), taken.OrderBy( t => t ) );
            // Taking a task marks it Rendering; nothing here completes it.
            Assert.All( tasks, t => Assert.Equal( TaskStatus.Rendering, t.Status ) );
        }
    }
}
