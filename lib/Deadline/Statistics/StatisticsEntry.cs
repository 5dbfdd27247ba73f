using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.Statistics
{
    /// <summary>
    /// A statistics sample taken at EntryTime; the figures that its sender gives are kept as they came.
    /// </summary>
    public abstract class StatisticsEntry
    {
        public string ID { get; set; } = "";
        public DateTime EntryTime { get; set; } = DateTime.Now;

        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>
    /// The statistics of one job.
    /// </summary>
    public class JobEntry : StatisticsEntry
    {
        public string JobID { get; set; } = "";
    }

    /// <summary>
    /// A sample of one worker's machine.
    /// </summary>
    public class SlaveEntry : StatisticsEntry
    {
        public string SlaveName { get; set; } = "";
    }

    /// <summary>
    /// A sample of what one worker did while it was active.
    /// </summary>
    public class ActiveSlaveStatistics : StatisticsEntry
    {
        public string SlaveName { get; set; } = "";
    }

    /// <summary>
    /// A sample of the whole repository.
    /// </summary>
    public class RepositoryEntry : StatisticsEntry
    {
    }

    /// <summary>
    /// One worker's samples, oldest first.
    /// </summary>
    public class SlaveEntryCollection
    {
        public string SlaveName { get; set; } = "";
        public List<SlaveEntry> Entries { get; set; } = new List<SlaveEntry>();
    }

    /// <summary>
    /// A custom statistics report, by name; its definition is kept as it came.
    /// </summary>
    public class CustomStatsReportInfo
    {
        public string Name { get; set; } = "";

        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}
