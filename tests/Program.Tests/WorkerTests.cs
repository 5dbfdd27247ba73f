using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline;
using Deadline.Configuration;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using Deadline.Reports;
using Deadline.Slaves;
using DeadlineCommand;
using FranticX.Collections;

using Xunit;

namespace Program.Tests
{
    public partial class WorkerTests : TestEnvironment
    {
        /// <summary>
        /// One SlaveManager instance; Dispose shuts its Worker down and disconnects after each
        /// test.
        /// </summary>
        private readonly SlaveManager m_manager = SlaveManager.GetInstance();

        public WorkerTests()
        {
            DeadlinePythonRuntime.Initialize( DeadlinePythonRuntime.PythonMajorVersion );
            UseRepository();
            // The echoed frame range becomes the task's log report, checked in the report asserts.
            WorkFile( "plugin.info", "Executable=/bin/sh", "Arguments=-c \"echo frames <STARTFRAME> to <ENDFRAME>\"" );
            // Always exits 3, so every task of a job using it fails.
            WorkFile( "failing.info", "Executable=/bin/sh", "Arguments=-c \"echo broken; exit 3\"" );
        }

        public override void Dispose()
        {
            // The Worker stops before its listening threads close and the manager disconnects.
            m_manager.Slave?.Shutdown();
            m_manager.Slave?.CloseListeningThreads();
            m_manager.Disconnect();
            base.Dispose();
        }

        private Slave StartSlave( params string[] pools )
        {
            m_manager.Connect();
            m_manager.Initialize( null, "test-worker", "", false );
            // Pools are saved after initialization, under the same name passed to Initialize.
            m_manager.DataController.SlaveStorage.SaveSlaveSettings( new SlaveSettings { Name = "test-worker", Pools = pools } );
            return m_manager.Slave;
        }

        [Fact]
        public void TasksAreTakenByPriorityFromJobsTheWorkerMayRender()
        {
            string low = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "Priority=10" );
            string other = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "Priority=90", "Pool=other" );
            string high = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-2", "Priority=80", "Pool=mine" );
            Slave slave = StartSlave( "mine" );
            var jobs = m_manager.DataController.JobStorage;

            // The pool "mine" job at priority 80 goes first. The priority-90 job is in a pool this
            // Worker lacks, so it is never taken.
            Assert.True( slave.RenderNextTask() );
            Assert.Equal( new[] { TaskStatus.Completed, TaskStatus.Queued }, jobs.GetJobTasks( high ).Select( t => t.Status ) );
            Assert.Equal( TaskStatus.Queued, jobs.GetJobTasks( low ).Single().Status );

            Assert.True( slave.RenderNextTask() );
            Assert.True( slave.RenderNextTask() );
            // The second task of the high job, then the low job, then nothing is left.
            Assert.False( slave.RenderNextTask() );
            Assert.Equal( TaskStatus.Queued, jobs.GetJobTasks( other ).Single().Status );
            Assert.Equal( SlaveStatus.Idle, m_manager.DataController.SlaveStorage.GetSlaveInfo( "test-worker" ).Status );
        }

        [Fact]
        public void JobWithAMachineLimitGivesNoTaskToASecondWorkerWhileTheFirstRendersOne()
        {
            string limited = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-2", "Priority=80", "MachineLimit=1" );
            string other = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "Priority=10" );
            Slave slave = StartSlave();
            var controller = m_manager.DataController;
            // Another worker, "first", takes a task of the limited job and holds its only machine
            // slot.
            Assert.Equal( limited, controller.TakeNextTask( new SlaveSettings { Name = "first" }, out _ ).JobID );

            // The limited job is skipped while its slot is held, so the lower-priority job
            // renders.
            Assert.True( slave.RenderNextTask() );
            Assert.Equal( TaskStatus.Completed, controller.JobStorage.GetJobTasks( other ).Single().Status );
            // Only the limited job has tasks left, and its slot is still held.
            Assert.False( slave.RenderNextTask() );

            // Returning the slot lets this Worker take the limited job's second task.
            controller.LimitGroupStorage.ReturnStub( limited, "first" );
            Assert.True( slave.RenderNextTask() );
            Assert.Equal( new[] { "first", "test-worker" }, controller.JobStorage.GetJobTasks( limited ).Select( t => t.SlaveName ) );
            // The slot is handed back when the task completes, so none are left held.
            Assert.Empty( controller.LimitGroupStorage.FindStubs( limited ) );
        }

        [Fact]
        public void CompletedTasksKeepTheirOutputAndCompleteTheJob()
        {
            // Frames 1-3 in chunks of 2 give two tasks. The last one covers 3 to 3, since its end
            // frame equals its start.
            string id = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-3", "ChunkSize=2" );
            Slave slave = StartSlave();
            var jobs = m_manager.DataController.JobStorage;

            slave.RenderNextTask();
            // The job stays Active until its last chunk completes.
            Assert.Equal( (JobStatus.Active, 1), (jobs.GetJob( id ).Status, jobs.GetJob( id ).CompletedChunks) );
            slave.RenderNextTask();

            Job job = jobs.GetJob( id );
            Assert.Equal( (JobStatus.Completed, 2, 0), (job.Status, job.CompletedChunks, job.ErrorReports) );
            Assert.All( jobs.GetJobTasks( id ), t => Assert.Equal( "test-worker", t.SlaveName ) );
            Assert.Equal( new[] { "frames 1 to 2", "frames 3 to 3" }, jobs.GetJobReports( id ).Select( r => r.Text.Trim() ) );
            Assert.All( jobs.GetJobReports( id ), r => Assert.Equal( ReportType.LogReport, r.Type ) );
        }

        [Fact]
        public void FailedTasksCountAsErrorsAndFailTheJob()
        {
            string failing = SubmitJob( "failing.info", "Plugin=CommandLine", "Frames=1-2", "Priority=90" );
            string missing = SubmitJob( "plugin.info", "Plugin=NoSuchPlugin", "Frames=1", "Priority=80" );
            string good = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1" );
            Slave slave = StartSlave();
            var jobs = m_manager.DataController.JobStorage;

            // Renders until no task is left.
            while( slave.RenderNextTask() )
            {
            }

            Job job = jobs.GetJob( failing );
            // Each of the two failing tasks errors once; the job fails and the Worker counts three
            // failed tasks, two here and the missing plugin's one.
            Assert.Equal( (JobStatus.Failed, 2), (job.Status, job.ErrorReports) );
            Assert.All( jobs.GetJobTasks( failing ), t => Assert.Equal( (TaskStatus.Failed, 1), (t.Status, t.Errors) ) );
            Assert.Contains( "Exit code: 3", jobs.GetJobReports( failing )[0].Text );
            Assert.Contains( "no plugin \"NoSuchPlugin\"", jobs.GetJobReports( missing ).Single().Text );
            Assert.Equal( JobStatus.Completed, jobs.GetJob( good ).Status );
            Assert.Equal( 3, m_manager.DataController.SlaveStorage.GetSlaveInfo( "test-worker" ).FailedTasks );
        }

        [Fact]
        public void ListenerSetsTheAfterTaskActionAndShutsDown()
        {
            Slave slave = StartSlave();
            slave.Initialize();
            int port = DeadlineConfig.GetSlaveListeningPort( "" );

            // An unknown action is refused and does not request a shutdown.
            RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.SetLastTaskAction, "Nonsense", out MessageCollection messages, out ExceptionCollection errors );
            Assert.StartsWith( "Unknown command", messages.Single() );
            Assert.False( slave.ShutdownRequested );

            RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.Shutdown, out messages, out errors );
            Assert.True( slave.ShutdownRequested );

            // Action names match regardless of case.
            RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.SetLastTaskAction, "stopslave", out messages, out errors );
            Assert.Empty( errors );
            Assert.Equal( SlaveOnLastTaskComplete.StopSlave, slave.SlaveOnLastTaskComplete );
            Assert.Contains( "StopSlave after its current task", messages.Single() );
            slave.Shutdown();
            // Mode changes only on UpdateMode after the shutdown request.
            slave.UpdateMode();
            Assert.Equal( FranticX.Threading.WorkerThreadMode.WorkerShutdown, slave.Mode );
        }

        [Fact]
        public void LaunchedWorkerRendersUntilShutDownAndIsRecordedStopped()
        {
            // No Worker is running at first, so -shutdown has nothing to stop.
            Assert.Contains( "No Worker to shutdown", RunProgram( "deadlineworker", "-shutdown" ).Output );
            Assert.Contains( "\"No such\" is not a valid action for -aftertask, valid actions are Continue", RunProgram( "deadlineworkerlauncher", "-nogui", "-aftertask", "No such" ).Output );
            // The frame files are written in the work folder, checked after the launcher exits.
            WorkFile( "files.info", "Executable=/bin/sh", "Arguments=-c \"touch frame_<STARTFRAME>.txt\"", "StartupDirectory=" + Path.Combine( Root, "work" ) );
            string id = SubmitJob( "files.info", "Plugin=CommandLine", "Frames=1-3" );

            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlineworkerlauncher" ), "-nogui" ) { RedirectStandardOutput = true };
            using( Process launcher = Process.Start( info ) )
            {
                var jobs = OpenRepository().JobStorage;
                // Waits up to 30 seconds; a job that does not finish shows up as missing frame
                // files below.
                for( int i = 0; i < 300 && jobs.GetJob( id ).Status != JobStatus.Completed; i++ )
                {
                    Thread.Sleep( 100 );
                }
                Assert.Contains( "Shutting down existing Worker", RunProgram( "deadlineworker", "-shutdown" ).Output );
                Assert.True( launcher.WaitForExit( 30000 ) );
                Assert.Equal( 0, launcher.ExitCode );
            }

            Assert.All( new[] { 1, 2, 3 }, f => Assert.True( File.Exists( WorkPath( "frame_" + f + ".txt" ) ) ) );
            SlaveInfo worker = OpenRepository().SlaveStorage.GetSlaveInfos().Single();
            Assert.Equal( SlaveStatus.Stopped, worker.Status );
            // The Worker's last message, stored in the repository, records its shutdown.
            Assert.EndsWith( "Worker shutting down", worker.LastMessage );
        }
    }
}
