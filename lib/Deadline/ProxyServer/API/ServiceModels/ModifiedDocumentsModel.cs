using System;
using System.Collections.Generic;

namespace Deadline.ProxyServer.API.ServiceModels
{
    /// <summary>
    /// What changed since a caller's last look: it sends the times of its last look at changes and deletions and
    /// gets the documents changed since the one, the ids deleted since the other, and the times for its next look.
    /// </summary>
    public class ModifiedDocumentsModel<T>
    {
        public DateTime LastAutoUpdate { get; set; }
        public DateTime LastDeletion { get; set; }
        public List<T> Modified { get; set; } = new List<T>();
        public List<string> Deleted { get; set; } = new List<string>();
    }
}
