using Deadline.Applications;

namespace Deadline.Sandbox
{
    /// <summary>
    /// The sandbox program's base instance: its connection to the repository, unless it is standalone.
    /// </summary>
    public class SandboxManager : DeadlineApplicationManager
    {
        public SandboxManager( string region, bool standalone ) : base( Sandbox )
        {
            Region = region;
            Standalone = standalone;
        }

        public string Region { get; }

        public bool Standalone { get; }
    }
}
