using System.IO;

using DeadlineCommandBG;

using Xunit;

namespace Program.Tests
{
    public class DeadlineCommandBGTests : TestEnvironment
    {
        [Fact]
        public void OutputFilesHoldTheSubmissionOutputAndExitCode()
        {
            UseRepository();
            WorkFile( "good.job", "Plugin=CommandLine", "Frames=1-2" );
            WorkFile( "plugin.info", "Executable=/bin/true" );

            // -outputfiles takes two names: the output file and the exit-code file. The remaining
            // arguments go to the submission.
            int code = DeadlineCommandBGApp.Run( new[] { "-outputfiles", "out.txt", "code.txt", "good.job", "plugin.info" } );

            Assert.Equal( 0, code );
            Assert.Contains( "JobID=", File.ReadAllText( WorkPath( "out.txt" ) ) );
            // The exit code is written as text.
            Assert.Equal( "0", File.ReadAllText( WorkPath( "code.txt" ) ) );
            Assert.Single( OpenRepository().JobStorage.GetJobs() );
        }

        [Fact]
        public void MissingInfoFileLeavesTheMessageAndAnErrorCode()
        {
            UseRepository();

            int code = DeadlineCommandBGApp.Run( new[] { "-outputfiles", "out.txt", "code.txt", "missing.job", "plugin.info" } );

            Assert.NotEqual( 0, code );
            // The submission's error message lands in the output file rather than on the console.
            Assert.Contains( "missing.job\" does not exist", File.ReadAllText( WorkPath( "out.txt" ) ) );
            // The file holds the same code that Run returned.
            Assert.Equal( code.ToString(), File.ReadAllText( WorkPath( "code.txt" ) ) );
        }
    }
}
