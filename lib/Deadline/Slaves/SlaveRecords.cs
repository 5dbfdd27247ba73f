using System;

namespace Deadline.Slaves
{
    /// <summary>
    /// The tasks of a job that a worker holds.
    /// </summary>
    public class SlaveJobState
    {
        public string SlaveID { get; set; } = "";
        public string JobID { get; set; } = "";
        public string[] TaskIDs { get; set; } = new string[0];
    }

    /// <summary>
    /// A machine that renders, with the workers that render on it; usage-based licensed (UBL) or not.
    /// </summary>
    public class LicensedMachineStub
    {
        public string MachineName { get; set; } = "";
        public string[] SlaveNames { get; set; } = new string[0];
        public bool IsUBL { get; set; }
    }

    /// <summary>
    /// A worker waiting in, or holding a place of, the start throttle queue.
    /// </summary>
    public class ThrottleQueueEntry
    {
        public string SlaveName { get; set; } = "";
        public DateTime EnterTime { get; set; }
        public DateTime LastUpdate { get; set; }
    }
}
