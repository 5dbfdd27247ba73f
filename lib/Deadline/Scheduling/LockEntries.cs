using System;
using System.Collections.Generic;

namespace Deadline.Scheduling
{
    /// <summary>
    /// A repository-wide housekeeping lock: who holds it, the holder's last heartbeat, and when a holder last finished with
    /// its last check.
    /// </summary>
    public class LockEntry
    {
        public string Name { get; set; } = "";

        public string MachineName { get; set; } = "";

        public DateTime LastHeartBeat { get; set; }

        public DateTime LastCheck { get; set; }
    }

    /// <summary>
    /// The housekeeping locks by name (HouseCleaning, PendingJobScan, RepositoryRepair, ThermalShutdown).
    /// </summary>
    public class LockEntries
    {
        public Dictionary<string, LockEntry> Entries { get; set; } = new Dictionary<string, LockEntry>();
    }
}
