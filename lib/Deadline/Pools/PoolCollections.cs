using System.Collections.Generic;

namespace Deadline.Pools
{
    /// <summary>
    /// The repository's pools, or its groups ("none" aside). Saved with names in Renamed (old name to new name),
    /// the jobs and workers in an old one move to the new one.
    /// </summary>
    public class PoolCollections
    {
        public List<string> Names { get; set; } = new List<string>();

        public Dictionary<string, string> Renamed { get; set; } = new Dictionary<string, string>();
    }
}
