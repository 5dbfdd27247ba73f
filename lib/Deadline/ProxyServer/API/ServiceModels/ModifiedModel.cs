using System;
using System.Collections.Generic;

namespace Deadline.ProxyServer.API.ServiceModels
{
    /// <summary>
    /// What changed since a caller last looked. The caller sends the times that it got the last time; it gets
    /// back the documents saved since LastAutoUpdate, the ids of those deleted since LastDeletion, and the times
    /// to send next.
    /// </summary>
    public class ModifiedModel<T>
    {
        public DateTime LastAutoUpdate { get; set; }

        public DateTime LastDeletion { get; set; }

        public List<T> Modified { get; set; } = new List<T>();

        public List<string> Deleted { get; set; } = new List<string>();
    }
}
