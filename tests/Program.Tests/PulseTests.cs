using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.PowerMgmt;
using Deadline.Pulses;
using Deadline.RemoteCommands;
using Deadline.Reports;
using Deadline.Slaves;
using FranticX;

using Xunit;

namespace Program.Tests
{
    public class PulseTests : TestEnvironment
    {
        /// <summary>
        /// Dispose shuts the Pulse down and disconnects it, so the next test's Initialize and
        /// Connect start from nothing.
        /// </summary>
        private readonly PulseManager m_manager = PulseManager.GetInstance();

        public PulseTests()
        {
            UseRepository();
            WorkFile( "plugin.info", "Executable=/bin/true" );
        }

        public override void Dispose()
        {
            // Pulse may be null when the test never started one.
            m_manager.Pulse?.Shutdown();
            m_manager.Disconnect();
            base.Dispose();
        }

        private static void WaitFor( Func<bool> condition )
        {
            // Polls for up to 300 x 100 ms = 30 s. The final assertion makes a timeout fail the
            // test.
            for( int i = 0; i < 300 && !condition(); i++ )
            {
                Thread.Sleep( 100 );
            }
            Assert.True( condition() );
        }

        /// <summary>
        /// A Pulse of this test's own, connected and, unless told otherwise, the primary.
        /// </summary>
        private DataController StartPulse( bool primary = true )
        {
            m_manager.Initialize( null );
            m_manager.Connect();
            // The primary flag is saved under the Pulse's own name.
            m_manager.DataController.PulseStorage.SavePulseSettings( new PulseSettings { Name = m_manager.Pulse.PulseName, PrimaryPulse = primary } );
            return m_manager.DataController;
        }

        [Fact]
        public void PulseBecomesThePrimaryRunsAloneAndYieldsOnShutdown()
        {
            PulseStorage pulses = OpenRepository().PulseStorage;
            using( Process pulse = Process.Start( new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinepulse" ), "-nogui" ) { RedirectStandardOutput = true } ) )
            {
                WaitFor( () => pulses.GetPrimaryPulseSettings()?.Name == Environment2.CleanMachineName );
                var second = RunProgram( "deadlinepulse", "-nogui" );
                Assert.Equal( 1, second.Code );
                Assert.Contains( "Another Pulse instance is already running", second.Output );

                Assert.Contains( "Stopping Pulse", RunProgram( "deadlinepulse", "-shutdown" ).Output );
                // -shutdown returns only after the Pulse has exited, so no wait is needed.
                Assert.True( pulse.HasExited );
                Assert.Equal( PulseStatus.Yielding, pulses.Infos.Get( Environment2.CleanMachineName ).Status );
            }
        }

        [Fact]
        public void PrimaryMarksAStalledWorkerAndRequeuesItsTask()
        {
            string id = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1", "MachineLimit=1" );
            // Not yet primary, so the first cycle must leave the stalled worker alone.
            DataController data = StartPulse( false );
            Task task = data.TakeNextTask( new SlaveSettings { Name = "lost" }, out _ );
            // An update 11 minutes old counts as stalled. "busy", updated just now, does not.
            data.SlaveStorage.SaveSlaveInfo( new SlaveInfo { Name = "lost", Status = SlaveStatus.Rendering, LastUpdate = DateTime.Now.AddMinutes( -11 ) } );
            data.SlaveStorage.SaveSlaveInfo( new SlaveInfo { Name = "busy", Status = SlaveStatus.Rendering, LastUpdate = DateTime.Now } );

            m_manager.Pulse.RunCycle();
            Assert.Equal( SlaveStatus.Rendering, data.SlaveStorage.GetSlaveInfo( "lost" ).Status );

            // No Pulse is primary, so the old name is null.
            data.PulseStorage.UpdatePrimary( null, m_manager.Pulse.PulseName );
            m_manager.Pulse.RunCycle();
            Assert.Equal( SlaveStatus.Stalled, data.SlaveStorage.GetSlaveInfo( "lost" ).Status );
            Assert.Equal( SlaveStatus.Rendering, data.SlaveStorage.GetSlaveInfo( "busy" ).Status );
            Assert.Equal( TaskStatus.Queued, data.JobStorage.GetTask( id, task.TaskID ).Status );
            Assert.Equal( ReportType.RequeueReport, data.JobStorage.GetJobReports( id ).Single().Type );
            // MachineLimit=1 gives the job a limit group, and requeuing must release the lost
            // worker's stub.
            Assert.Empty( data.LimitGroupStorage.GetLimitGroup( id ).Stubs );
        }

        [Fact]
        public void HouseCleaningPurgesOnlyDeletedJobsMarkedForPurge()
        {
            // Both jobs are deleted, but only one is marked for purge.
            string purged = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1" ), kept = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1" );
            DataController data = StartPulse();
            // A folder is created for the purged job, so the test can check that the purge removes
            // it.
            string folder = Directory.CreateDirectory( Path.Combine( RepositoryFolder, "jobs", purged ) ).FullName;
            data.JobStorage.DeleteJobs( new[] { purged, kept } );
            data.JobStorage.MarkDeletedJobForPurge( purged );

            m_manager.Pulse.RunCycle();
            Assert.Equal( kept, data.JobStorage.GetDeletedJobs().Single().ID );
            Assert.Empty( data.JobStorage.GetJobTasks( purged ) );
            Assert.False( Directory.Exists( folder ) );
        }

        [Fact]
        public void IdleWorkerOfARuleGroupIsToldToShutDownOnceIdleLongEnough()
        {
            DataController data = StartPulse();
            string name = DeadlineConfig.GetSlaveNameFromConfigName( "" );
            string received = null;
            using RemoteCommandListener worker = new RemoteCommandListener( 0, ( command, action ) => received = command + " " + action );
            // The Pulse reaches the worker through this configured port.
            DeadlineConfig.SetSlaveListeningPort( "", worker.Port );
            data.SlaveStorage.SaveSlaveInfo( new SlaveInfo { Name = name, Status = SlaveStatus.Idle, LastUpdate = DateTime.Now } );
            data.SlaveStorage.SaveSlaveSettings( new SlaveSettings { Name = name, Groups = new[] { "g" } } );
            PowerManagementOptions options = new PowerManagementOptions();
            options.IdleShutdownRules.Add( new IdleShutdownRule { Group = "g", IdleMinutes = 1 } );
            data.SettingsStorage.Documents.Save( options );

            m_manager.Pulse.RunCycle();
            // The worker was updated just now, so one idle minute hasn't passed.
            Assert.Null( received );

            // Zero minutes makes the rule apply on the next cycle.
            options.IdleShutdownRules[0].IdleMinutes = 0;
            data.SettingsStorage.Documents.Save( options );
            m_manager.Pulse.RunCycle();
            Assert.Equal( "SetLastTaskAction IdleShutdown", received );
            Assert.Contains( name, data.SettingsStorage.HistoryStorage.GetHistory( SettingsStorage.PowerManagementHistoryID ).Entries.Single().Entry );
        }
    }
}
