using System;

namespace Deadline.Reports
{
    /// <summary>
    /// One line of a job's (or worker's) history: what happened and when.
    /// </summary>
    public class HistoryEntry
    {
        public DateTime Time { get; set; } = DateTime.Now;
        public string Entry { get; set; } = "";
    }
}
