using System;
using System.Collections.Generic;

namespace Deadline.Reports
{
    /// <summary>
    /// One line of a history: what happened, and when.
    /// </summary>
    public class HistoryEntry
    {
        public DateTime Time { get; set; } = DateTime.Now;

        public string Entry { get; set; } = "";
    }

    /// <summary>
    /// The entries of one history (of a Pulse, a Balancer, the repository, ...), oldest first.
    /// </summary>
    public class HistoryCollection
    {
        public string ID { get; set; } = "";

        public List<HistoryEntry> Entries { get; set; } = new List<HistoryEntry>();
    }
}
