using System;
using System.Collections.Generic;

namespace Deadline.Reports
{
    /// <summary>
    /// One line of a history: what happened, and when.
    /// </summary>
    public class HistoryEntry
    {
        public DateTime DateTime { get; set; } = DateTime.Now;
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// The history of one worker, job, pulse or other record, oldest entry first.
    /// </summary>
    public class HistoryCollection
    {
        public string ID { get; set; } = "";
        public List<HistoryEntry> Entries { get; set; } = new List<HistoryEntry>();

        /// <summary>
        /// Appends the entries and keeps the newest maxEntries of them (all of them when maxEntries is not positive).
        /// </summary>
        public void AddEntries( IEnumerable<HistoryEntry> entries, int maxEntries )
        {
            Entries.AddRange( entries ?? new HistoryEntry[0] );
            if( maxEntries > 0 && Entries.Count > maxEntries )
            {
                Entries.RemoveRange( 0, Entries.Count - maxEntries );
            }
        }
    }
}
