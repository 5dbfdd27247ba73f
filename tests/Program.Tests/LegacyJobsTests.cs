using System;
using System.IO;
using System.Linq;

using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.Reports;
using DeadlineCommand;
using FranticX.IO;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The job storage's rules beneath the legacy job routes: job status from task statuses, deletion and purge,
    /// and the repository paths that the file routes accept.
    /// </summary>
    public class LegacyJobsTests : TestEnvironment
    {
        /// <summary>
        /// Submits one job through deadlinecommand, with any auxiliary files. Single fails unless
        /// the repository holds exactly one job.
        /// </summary>
        private (JobStorage Jobs, string JobId) SubmitJob( string frames, params string[] auxiliaryFiles )
        {
            UseRepository();
            WorkFile( "job.txt", "Plugin=CommandLine", "Frames=" + frames );
            WorkFile( "plugin.txt", "Executable=/bin/true" );
            var result = Capture( () => DeadlineCommandApp.Run( new[] { "job.txt", "plugin.txt" }.Concat( auxiliaryFiles ).ToArray() ) );
            Assert.Equal( 0, result.Code );
            JobStorage jobs = OpenRepository().JobStorage;
            return (jobs, jobs.GetJobs().Single().ID);
        }

        [Fact]
        public void TaskStatusChangesGiveTheJobStatus()
        {
            // Frames "1-2" give two tasks, with IDs 0 and 1.
            var (jobs, id) = SubmitJob( "1-2" );

            // One completed task of two leaves the job active; one failed task makes the whole job
            // failed.
            Assert.Equal( JobStatus.Active, jobs.ChangeTaskStatus( id, 0, TaskStatus.Completed, "w1" ) );
            Assert.Equal( JobStatus.Failed, jobs.ChangeTaskStatus( id, 1, TaskStatus.Failed, "w1" ) );
            // Requeuing clears the task's worker name but keeps the error count from the failure.
            Assert.Equal( JobStatus.Active, jobs.ChangeTaskStatus( id, 1, TaskStatus.Queued, null ) );
            Assert.Equal( ("", 1), (jobs.GetTask( id, 1 ).SlaveName, jobs.GetTask( id, 1 ).Errors) );
            Assert.Equal( JobStatus.Suspended, jobs.ChangeTaskStatus( id, 1, TaskStatus.Suspended, null ) );
            // The job completes only once every task has; CompletedChunks then counts both.
            Assert.Equal( JobStatus.Completed, jobs.ChangeTaskStatus( id, 1, TaskStatus.Completed, "w2" ) );
            Assert.Equal( (2, "w2"), (jobs.GetJob( id ).CompletedChunks, jobs.GetTask( id, 1 ).SlaveName) );
            // An unknown job ID gives Unknown instead of throwing.
            Assert.Equal( JobStatus.Unknown, jobs.ChangeTaskStatus( "nojob", 0, TaskStatus.Completed, "w1" ) );
        }

        [Fact]
        public void DeletedJobsComeBackUntilPurgedWithTheirTasksReportsAndFolder()
        {
            WorkFile( "scene.txt", "scene" );
            var (jobs, id) = SubmitJob( "1", "scene.txt" );
            jobs.AddReport( new Report { JobID = id, TaskID = 0, Text = "log" } );
            string folder = Path.Combine( RepositoryFolder, "jobs", id );

            Assert.True( jobs.DeleteJobs( new[] { id } ) );
            Assert.Null( jobs.GetJob( id ) );
            Assert.True( jobs.UndeleteJobs( new[] { id } ) );
            Assert.NotNull( jobs.GetJob( id ) );
            // A job that is not deleted cannot be marked for purge.
            Assert.False( jobs.MarkDeletedJobForPurge( id ) );

            jobs.DeleteJobs( new[] { id } );
            // Purge takes only deleted jobs that are also marked, so this unmarked job and its
            // folder stay.
            Assert.Equal( 0, jobs.PurgeDeletedJobs() );
            Assert.True( Directory.Exists( folder ) );
            Assert.True( jobs.MarkDeletedJobForPurge( id ) );
            Assert.Equal( 1, jobs.PurgeDeletedJobs() );

            Assert.Empty( jobs.GetDeletedJobs() );
            Assert.Empty( jobs.GetJobTasks( id ) );
            Assert.Empty( jobs.GetJobReports( id ) );
            Assert.False( Directory.Exists( folder ) );
        }

        [Theory]
        [InlineData( "jobs/a/b.txt", true )]
        [InlineData( "jobs\\..\\..\\etc", false )]
        [InlineData( "/etc/passwd", false )]
        [InlineData( "c:\\x", false )]
        public void SubPathsThatLeaveTheirFolderAreRefused( string path, bool valid )
        {
            // Valid exactly when no exception is thrown; parent-folder steps, rooted Unix paths
            // and drive letters are all refused.
            Assert.Equal( valid, Record.Exception( () => Path2.ValidateSubPath( path ) ) == null );
        }
    }
}
