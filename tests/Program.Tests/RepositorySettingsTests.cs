using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Deadline.Applications;
using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Jobs;
using Deadline.Pools;
using Deadline.ProxyServer.API.Commands.DB;
using Deadline.ProxyServer.API.ServiceModels.PulseModels;
using Deadline.Pulses;
using Deadline.Slaves;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The rules beneath the legacy settings, pulse and balancer routes, through the service that they call.
    /// </summary>
    public class RepositorySettingsTests : TestEnvironment
    {
        /// <summary>
        /// Connected in the constructor after UseRepository, so each test talks to a fresh
        /// repository.
        /// </summary>
        private readonly DeadlineApplicationManager m_manager = DeadlineApplicationManager.CreateBaseInstance( "test" );
        private readonly ProxyWebService m_service = new ProxyWebService();

        public RepositorySettingsTests()
        {
            UseRepository();
            m_manager.Connect();
        }

        [Fact]
        public void HousekeepingLockIsHeldByOneMachineUntilItFinishesOrItsHeartbeatGrowsOld()
        {
            // m1 holds the housekeeping lock. m2 can neither take it, heartbeat it nor finish it.
            Assert.True( m_service.StartHouseCleaning( "m1" ) );
            Assert.False( m_service.StartHouseCleaning( "m2" ) );
            Assert.False( m_service.SetLastHouseCleaningHeartBeat( "m2" ) );
            Assert.True( m_service.SetLastHouseCleaningHeartBeat( "m1" ) );
            // The pending job scan is a separate lock, so m2 takes it while m1 holds housekeeping.
            Assert.True( m_service.StartPendingJobScan( "m2" ) );
            Assert.False( m_service.FinishHouseCleaning( "m2", true ) );
            // Finishing by the holder records LastCheck and frees the lock for m2.
            Assert.True( m_service.FinishHouseCleaning( "m1", true ) );
            Assert.NotEqual( default, m_service.GetLockEntries().Entries["HouseCleaning"].LastCheck );
            Assert.True( m_service.StartHouseCleaning( "m2" ) );

            // With a timeout of 0 and a 20 ms pause, m2's lock is already old. m1 takes it over,
            // and m2's heartbeat then fails.
            m_service.SaveNetworkSettings( new DeadlineNetworkSettings { HousekeepingLockTimeout = 0 } );
            Thread.Sleep( 20 );
            Assert.True( m_service.StartHouseCleaning( "m1" ) );
            Assert.False( m_service.SetLastHouseCleaningHeartBeat( "m2" ) );
        }

        [Fact]
        public void OneIsPrimaryAndTheBalancerRouteMovesItOnlyFromTheCurrentPrimary()
        {
            m_service.SavePulseSettings( new[] { new PulseSettings { Name = "p1" }, new PulseSettings { Name = "p2" } } );
            // No primary until one is flagged.
            Assert.Null( m_service.GetPrimaryPulseSettings( true ) );
            m_service.SavePulseSettings( new[] { new PulseSettings { Name = "p1", PrimaryPulse = true } } );
            Assert.Equal( "p1", m_service.GetPrimaryPulseSettings( true ).Name );
            // Flagging p2 clears p1's flag, so at most one pulse is primary.
            m_service.SavePulseSettings( new[] { new PulseSettings { Name = "p2", PrimaryPulse = true } } );
            Assert.Equal( "p2", m_service.GetPrimaryPulseSettings( true ).Name );
            Assert.False( m_service.GetPulseSettings( "p1", true ).PrimaryPulse );

            m_service.SaveBalancerSettings( new[] { new BalancerSettings { Name = "b1", PrimaryBalancer = true }, new BalancerSettings { Name = "b2" } } );
            // UpdatePrimaryBalancer succeeds only when the first name is the current primary. It
            // fails when the second name is not a saved balancer.
            Assert.False( m_service.UpdatePrimaryBalancer( "b2", "b2" ) );
            Assert.False( m_service.UpdatePrimaryBalancer( "b1", "b3" ) );
            Assert.True( m_service.UpdatePrimaryBalancer( "b1", "b2" ) );
            Assert.Equal( new[] { "b2" }, m_service.GetBalancerSettingsList( null, true, "t" ).Items.Where( s => s.PrimaryBalancer ).Select( s => s.Name ) );
        }

        [Fact]
        public void ModifiedPulsesAreThoseSavedOrDeletedSinceTheCallerLastLooked()
        {
            m_service.SavePulseInfos( new[] { new PulseInfo { Name = "p1" } } );
            // A null argument returns everything. Passing the previous result returns only what
            // was saved or deleted after it.
            ModifiedPulseModel first = m_service.GetModifiedPulses( null );
            Assert.Equal( "p1", first.Modified.Single().Info.Name );
            // The pause keeps the next save's time after the time recorded in the first result.
            Thread.Sleep( 20 );
            m_service.SavePulseSettings( new[] { new PulseSettings { Name = "p2" } } );
            m_service.DeletePulses( new[] { "p1" } );
            ModifiedPulseModel second = m_service.GetModifiedPulses( first );
            Assert.Equal( "p2", second.Modified.Single().Settings.Name );
            Assert.Equal( new[] { "p1" }, second.Deleted );
            Assert.Empty( m_service.GetModifiedPulses( second ).Modified );
        }

        [Fact]
        public void RenamedPoolsAndGroupsReachJobsAndWorkers()
        {
            m_manager.DataController.JobStorage.AddJob( new Job { ID = "j1", JobPool = "a", JobSecondaryPool = "b", JobGroup = "g" }, new Task[0] );
            m_manager.DataController.SlaveStorage.SaveSlaveSettings( new SlaveSettings { Name = "w1", Pools = new[] { "c", "a" }, Groups = new[] { "g" } } );

            // Renaming a to x changes job pools and worker pools. Other entries and their order
            // stay, so w1's c, a becomes c, x.
            m_service.SavePoolCollections( new PoolCollections { Names = { "x", "b", "c" }, Renamed = { ["a"] = "x" } } );
            m_service.SaveGroupCollections( new PoolCollections { Names = { "h" }, Renamed = { ["g"] = "h" } } );

            Job job = m_manager.DataController.JobStorage.GetJob( "j1" );
            Assert.Equal( ("x", "b", "h"), (job.JobPool, job.JobSecondaryPool, job.JobGroup) );
            SlaveSettings settings = m_manager.DataController.SlaveStorage.GetSlaveSettings( "w1" );
            Assert.Equal( new[] { "c", "x" }, settings.Pools );
            Assert.Equal( new[] { "h" }, settings.Groups );
            Assert.Equal( new List<string> { "x", "b", "c" }, m_service.GetPoolCollections( true ).Names );
            // The rename map is applied and then cleared, not stored.
            Assert.Empty( m_service.GetPoolCollections( true ).Renamed );
        }
    }
}
