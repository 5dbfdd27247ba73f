using System.Collections.Generic;

using Newtonsoft.Json;

namespace Deadline.Slaves
{
    /// <summary>
    /// What the remote connection server's task assignment reads of a worker.
    /// </summary>
    public partial class SlaveInfo
    {
        [JsonIgnore]
        public string MachineRealName => MachineName;

        public int CPUs { get; set; }

        /// <summary>
        /// The cloud instance's details, when the worker runs on one.
        /// </summary>
        public Dictionary<string, string> AWSInfo { get; set; } = new Dictionary<string, string>();
    }

    public partial class SlaveSettings
    {
        /// <summary>
        /// With OverrideCpuAffinity, the worker renders on the CPUs that CpuAffinity lists only.
        /// </summary>
        public bool OverrideCpuAffinity { get; set; }

        public int[] CpuAffinity { get; set; } = new int[0];
    }
}
