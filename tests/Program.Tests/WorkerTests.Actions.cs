using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using Deadline.Jobs;
using Deadline.Slaves;

using Xunit;

namespace Program.Tests
{
    public partial class WorkerTests
    {
        [Fact]
        public void TwoConcurrentTakersNeverTakeTheSameTask()
        {
            string id = SubmitJob( "plugin.info", "Plugin=CommandLine", "Frames=1-40" );
            ConcurrentBag<(string Task, string Job, string Worker)> taken = new ConcurrentBag<(string, string, string)>();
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
            Assert.Equal( tasks.Select( t => (t.ID, id, t.SlaveName) ).OrderBy( t => t ), taken.OrderBy( t => t ) );
            Assert.All( tasks, t => Assert.Equal( TaskStatus.Rendering, t.Status ) );
        }
    }
}
