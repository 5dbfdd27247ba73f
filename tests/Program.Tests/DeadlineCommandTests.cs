using Deadline.Configuration;
using DeadlineCommand;

using Xunit;

namespace Program.Tests
{
    public class DeadlineCommandTests : TestEnvironment
    {
        [Fact]
        public void VersionPrintsTheVersionAndExitsZero()
        {
            var result = RunProgram( "deadlinecommand", "Version" );

            Assert.Equal( 0, result.Code );
            Assert.Equal( DeadlineConfig.VersionText, result.Output.Trim() );
        }

        [Fact]
        public void ArgumentFileNamedRelativeToTheCurrentFolderIsRead()
        {
            // The argument file starts with a blank line and pads the command with spaces, so this
            // passes only if blank lines are skipped and the name is trimmed.
            WorkFile( "args.txt", "", "  Version  " );

            var result = Capture( () => DeadlineCommandApp.Run( new[] { "args.txt" } ) );

            Assert.Equal( 0, result.Code );
            Assert.Equal( DeadlineConfig.VersionText, result.Output.Trim() );
        }

        [Fact]
        public void UnknownCommandPrintsUsageAndFails()
        {
            // An unknown command must exit nonzero and print the usage text first.
            var result = Capture( () => DeadlineCommandApp.Run( new[] { "NoSuchCommand" } ) );

            Assert.NotEqual( 0, result.Code );
            Assert.StartsWith( "Usage: deadlinecommand", result.Output );
        }
    }
}
