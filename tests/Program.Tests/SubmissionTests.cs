using System.IO;
using System.Linq;

using Deadline.Configuration;
using Deadline.Jobs;
using DeadlineCommand;
using FranticX.Database;

using Xunit;

namespace Program.Tests
{
    public class SubmissionTests : TestEnvironment
    {
        /// <summary>
        /// Runs the command in this process and captures its exit code and everything it printed.
        /// </summary>
        private (int Code, string Output) Submit( params string[] args )
        {
            return Capture( () => DeadlineCommandApp.Run( args ) );
        }

        private static string JobId( string output )
        {
            // Exactly one line must start with "JobID=", or Single throws; Substring(6) drops that
            // six-character prefix.
            return output.Split( '\n' ).Select( l => l.Trim() ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 );
        }

        [Fact]
        public void SubmittedJobsReadBackWithTasksPluginInfoAndAuxiliaryFiles()
        {
            UseRepository();
            WorkFile( "first.job", "Plugin=CommandLine", "Frames=1-5", "ChunkSize=2", "Name=First", "Priority=70", "Pool=gpu" );
            // The frame list has a space and a repeated 12; the tasks below come out as 10, 12,
            // 20, 21, with the duplicate dropped.
            WorkFile( "second.job", "Plugin=CommandLine", "Frames=10,12, 20-21,12", "Name=Second", "BatchName=Batch" );
            WorkFile( "plugin.info", "Executable=/bin/echo", "Arguments=frame <STARTFRAME>" );
            WorkFile( "scene.txt", "scene" );

            var first = Submit( "first.job", "plugin.info" );
            var second = Submit( "second.job", "plugin.info", "scene.txt" );

            Assert.Equal( 0, first.Code );
            Assert.Equal( 0, second.Code );
            var jobs = OpenRepository().JobStorage;
            Assert.Equal( 2, jobs.GetJobs().Length );

            Job job = jobs.GetJob( JobId( first.Output ) );
            Assert.Equal( ("First", 70, "gpu", "CommandLine", "1-5", JobStatus.Active), (job.Name, job.Priority, job.JobPool, job.PluginName, job.JobFrames, job.Status) );
            Assert.Equal( "/bin/echo", job.PluginInfo["Executable"] );
            // ChunkSize=2 over frames 1-5 gives chunks 1-2, 3-4 and a shorter last chunk, 5.
            Assert.Equal( new[] { "1-2", "3-4", "5" }, jobs.GetJobTasks( job.ID ).Select( t => t.Frames ) );
            Assert.Empty( job.AuxiliarySubmissionFileNames );

            job = jobs.GetJob( JobId( second.Output ) );
            Assert.Equal( "Batch", job.JobBatchName );
            Assert.Equal( new[] { "10", "12", "20", "21" }, jobs.GetJobTasks( job.ID ).Select( t => t.Frames ) );
            Assert.Equal( new[] { "scene.txt" }, job.AuxiliarySubmissionFileNames );
            // Auxiliary files are copied into the job's own folder, jobs/<ID>/, under the
            // repository.
            Assert.Equal( "scene", File.ReadAllText( Path.Combine( RepositoryFolder, "jobs", job.ID, "scene.txt" ) ).Trim() );
        }

        [Theory]
        [InlineData( "missing.job", "plugin.info", "job info file" )]
        [InlineData( "good.job", "missing.info", "plugin info file" )]
        [InlineData( "noplugin.job", "plugin.info", "does not give the Plugin" )]
        [InlineData( "noframes.job", "plugin.info", "does not give the Frames" )]
        [InlineData( "badframes.job", "plugin.info", "could not be parsed at \"7-3\"" )]
        [InlineData( "badpriority.job", "plugin.info", "Priority must be a whole number" )]
        [InlineData( "good.job", "plugin.info", "auxiliary file", "missing-aux.txt" )]
        public void RejectedInputPrintsWhyAndStoresNothing( string jobInfo, string pluginInfo, string message, params string[] auxiliaryFiles )
        {
            UseRepository();
            WorkFile( "good.job", "Plugin=CommandLine", "Frames=1" );
            WorkFile( "noplugin.job", "Frames=1-3" );
            WorkFile( "noframes.job", "Plugin=CommandLine" );
            WorkFile( "badframes.job", "Plugin=CommandLine", "Frames=1,7-3" );
            WorkFile( "badpriority.job", "Plugin=CommandLine", "Frames=1", "Priority=high" );
            WorkFile( "plugin.info", "Executable=/bin/true" );

            // Auxiliary files follow the job info and plugin info files on the command line.
            var result = Submit( new[] { jobInfo, pluginInfo }.Concat( auxiliaryFiles ).ToArray() );

            Assert.NotEqual( 0, result.Code );
            Assert.Contains( message, result.Output );
            // Nothing is stored even when only a trailing auxiliary file is bad and the job info
            // itself parses.
            Assert.Empty( OpenRepository().JobStorage.GetJobs() );
        }

        [Fact]
        public void ConnectingWithoutAReachableRepositoryFails()
        {
            WorkFile( "good.job", "Plugin=CommandLine", "Frames=1" );
            WorkFile( "plugin.info", "Executable=/bin/true" );

            // With no repository configured, configuration fails first; a network root that does
            // not exist then fails at connecting instead.
            Assert.Throws<DeadlineConfigException>( () => Submit( "good.job", "plugin.info" ) );

            DeadlineConfig.SetConfigValue( DeadlineConfig.NetworkRootKey, Path.Combine( Root, "nowhere" ) );
            Assert.Throws<DatabaseConnectionException>( () => Submit( "good.job", "plugin.info" ) );
        }
    }
}
