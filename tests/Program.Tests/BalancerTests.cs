using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.Cloud;
using Deadline.Controllers;
using Deadline.Jobs;

using Xunit;

namespace Program.Tests
{
    public class BalancerTests : TestEnvironment
    {
        [Fact]
        public void BalancerRunsInstancesForTheQueuedTasksUpToTheMaximumAndStopsThemWhenDone()
        {
            UseRepository();
            WorkFile( "plugin.info", "Executable=/bin/true" );
            string id = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-5", "Group=g" );
            // Group "other" has no mapping, so this job must not start any instances.
            SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-5", "Group=other" );
            DataController data = OpenRepository();
            // The maximum of 3 is below the 5 queued tasks, so exactly 3 instances are expected.
            data.CloudStorage.Regions.Save( new[] { new CloudRegion { ID = "r1", Name = "Region", PluginName = "CloudStandIn", GroupMappings = { new GroupMapping { Group = "g", MaximumInstances = 3 } } } } );

            using( Process balancer = Process.Start( new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinebalancer" ), "-nogui" ) { RedirectStandardOutput = true } ) )
            {
                Func<InstanceStatus, int> count = status => data.CloudStorage.GetCloudInstancesByStatus( status ).Length;
                // Polls for up to 300 × 100 ms, which is 30 seconds.
                for( int i = 0; i < 300 && count( InstanceStatus.Running ) < 3; i++ )
                {
                    Thread.Sleep( 100 );
                }
                Assert.Equal( 3, count( InstanceStatus.Running ) );

                // Completing every task of the "g" job leaves nothing queued for that group, so
                // the balancer should terminate all of its instances.
                Array.ForEach( data.JobStorage.GetJobTasks( id ), t => data.JobStorage.ChangeTaskStatus( id, t.TaskID, TaskStatus.Completed, "cloud" ) );
                for( int i = 0; i < 300 && count( InstanceStatus.Terminated ) < 3; i++ )
                {
                    Thread.Sleep( 100 );
                }
                Assert.Equal( 0, count( InstanceStatus.Running ) );
                Assert.Equal( 3, count( InstanceStatus.Terminated ) );

                Assert.Contains( "Stopping Balancer", RunProgram( "deadlinebalancer", "-shutdown" ).Output );
                Assert.True( balancer.HasExited );
            }
            // Once the balancer has exited, a second shutdown finds nothing to stop.
            Assert.Contains( "Could not shutdown Balancer", RunProgram( "deadlinebalancer", "-shutdown" ).Output );
        }
    }
}
