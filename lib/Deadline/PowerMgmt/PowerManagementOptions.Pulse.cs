using System.Collections.Generic;

namespace Deadline.PowerMgmt
{
    public partial class PowerManagementOptions
    {
        /// <summary>
        /// The rules by which the primary Pulse shuts down idle workers.
        /// </summary>
        public List<IdleShutdownRule> IdleShutdownRules { get; set; } = new List<IdleShutdownRule>();
    }

    /// <summary>
    /// The workers of the group that have been idle for IdleMinutes shut down their machine.
    /// </summary>
    public class IdleShutdownRule
    {
        public string Group { get; set; } = "";

        public int IdleMinutes { get; set; }
    }
}
