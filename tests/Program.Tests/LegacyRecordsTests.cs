using System;
using System.IO;
using System.Linq;

using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.LimitGroups;
using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.Statistics;
using Deadline.Users;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The rules beneath the legacy worker, limit group, user and statistics routes, on the storages.
    /// </summary>
    public class LegacyRecordsTests : TestEnvironment
    {
        /// <summary>
        /// Each test gets a new instance and therefore a fresh controller.
        /// </summary>
        private readonly DataController m_data;

        public LegacyRecordsTests()
        {
            Directory.CreateDirectory( RepositoryFolder );
            m_data = OpenRepository();
        }

        [Fact]
        public void LimitStubsAreTakenUpToTheLimitAndFreedWhenReturned()
        {
            LimitGroupStorage groups = m_data.LimitGroupStorage;
            groups.SaveLimitGroup( new LimitGroup { Name = "render", Limit = 2 } );

            LimitGroupStub first = groups.CheckoutStub( "render", "a", 1 );
            Assert.NotNull( first );
            // A second checkout by the same holder returns its existing stub, with the same
            // checkout time, and takes no extra use.
            Assert.Equal( first.CheckoutTime, groups.CheckoutStub( "render", "a", 1 ).CheckoutTime );
            // With 1 of 2 in use, a use of 2 is refused while a use of 1 fits.
            Assert.Null( groups.CheckoutStub( "render", "b", 2 ) );
            Assert.NotNull( groups.CheckoutStub( "render", "b", 1 ) );
            Assert.Null( groups.CheckoutStub( "render", "c", 1 ) );
            Assert.Null( groups.CheckoutStub( "missing", "a", 1 ) );
            // InUse sums the held uses: a's 1 plus b's 1 gives 2.
            Assert.Equal( 2, groups.GetLimitGroup( "render" ).InUse );

            Assert.True( groups.ReturnStub( "render", "a" ) );
            // A second return by the same holder fails because no stub remains.
            Assert.False( groups.ReturnStub( "render", "a" ) );
            Assert.NotNull( groups.CheckoutStub( "render", "c", 1 ) );
            Assert.Equal( new[] { "b", "c" }, groups.FindStubs( "render" ).Select( s => s.HolderName ).OrderBy( n => n ) );

            // Force-returning b leaves InUse at 0 even though c still holds a stub; resetting the
            // usage count then removes the stubs.
            Assert.True( groups.ForceReturnStub( "render", "b", 5, false ) );
            Assert.Equal( 0, groups.GetLimitGroup( "render" ).InUse );
            Assert.True( groups.ResetLimitGroupUsageCount( "render" ) );
            Assert.Empty( groups.FindStubs( "render" ) );
        }

        [Fact]
        public void ThrottleQueueLetsTheFirstWorkersStartAndDropsTimedOutOnes()
        {
            SlaveStorage slaves = m_data.SlaveStorage;
            // A limit of 1 admits one worker, and a worker already admitted is admitted again.
            DeadlineNetworkSettings settings = new DeadlineNetworkSettings { ThrottleQueueLimit = 1 };

            Assert.True( slaves.RequestStartFromThrottleQueue( "a", settings ) );
            Assert.False( slaves.RequestStartFromThrottleQueue( "b", settings ) );
            Assert.True( slaves.RequestStartFromThrottleQueue( "a", settings ) );
            // Removing a frees the place for b.
            Assert.True( slaves.RemoveSlaveFromThrottleQueue( "a" ) );
            Assert.True( slaves.RequestStartFromThrottleQueue( "b", settings ) );

            // A 60-second timeout keeps b, which was just admitted. A timeout of -1 drops every
            // entry, so updating b then fails.
            slaves.PurgeTimedOutThrottleQueueSlaves( new DeadlineNetworkSettings { ThrottleQueueTimeout = 60 } );
            Assert.True( slaves.UpdateSlaveInThrottleQueue( "b" ) );
            slaves.PurgeTimedOutThrottleQueueSlaves( new DeadlineNetworkSettings { ThrottleQueueTimeout = -1 } );
            Assert.False( slaves.UpdateSlaveInThrottleQueue( "b" ) );
        }

        [Fact]
        public void WebPasswordIsKeptAsASaltedHashThatVerifies()
        {
            m_data.UserStorage.SaveUser( new UserInfo { Name = "ann", WebServicePassword = "secret" } );
            m_data.UserStorage.SaveUser( new UserInfo { Name = "bob" } );
            // Closed first, so the file is read after the controller is done and the user comes
            // back from storage.
            m_data.Dispose();

            Assert.DoesNotContain( "secret", File.ReadAllText( Path.Combine( RepositoryFolder, DataController.DatabaseFileName ) ) );
            UserStorage users = OpenRepository().UserStorage;
            UserInfo ann = users.GetUser( "ann" );
            // A loaded user carries no plain password; only VerifyWebPassword checks it,
            // case-sensitively and refusing empty.
            Assert.Null( ann.WebServicePassword );
            Assert.True( ann.VerifyWebPassword( "secret" ) );
            Assert.False( ann.VerifyWebPassword( "Secret" ) );
            Assert.False( ann.VerifyWebPassword( "" ) );
            // A user saved without a password verifies only the empty one.
            Assert.True( users.GetUser( "bob" ).VerifyWebPassword( "" ) );
            Assert.False( users.GetUser( "bob" ).VerifyWebPassword( "secret" ) );
            Assert.Equal( new[] { "ann", "bob" }, users.GetUserNames().OrderBy( n => n ) );
        }

        [Fact]
        public void StatisticsAreReadAndDeletedByTimeRange()
        {
            StatisticsEntries<JobEntry> entries = m_data.StatisticsStorage.JobEntries;
            DateTime start = new DateTime( 2026, 1, 1 );
            // Four entries one day apart: job0 at the start, job3 three days later.
            for( int day = 0; day < 4; day++ )
            {
                entries.Save( new JobEntry { JobID = "job" + day, EntryTime = start.AddDays( day ) } );
            }

            // Both bounds are inclusive, so days 1 to 2 give job1 and job2; a missing end bound
            // leaves the range open.
            Assert.Equal( new[] { "job1", "job2" }, entries.Get( new DateTimeModel { StartDate = start.AddDays( 1 ), EndDate = start.AddDays( 2 ) } ).Select( e => e.JobID ) );
            Assert.Equal( new[] { "job2", "job3" }, entries.Get( new DateTimeModel { StartDate = start.AddDays( 2 ) } ).Select( e => e.JobID ) );

            // Deleting with only an end bound removes everything up to and including day 1; an
            // empty model matches all entries.
            entries.Delete( new DateTimeModel { EndDate = start.AddDays( 1 ) } );
            Assert.Equal( new[] { "job2", "job3" }, entries.Get( new DateTimeModel() ).Select( e => e.JobID ) );
        }
    }
}
