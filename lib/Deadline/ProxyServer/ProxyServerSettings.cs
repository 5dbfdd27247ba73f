using System;

using Deadline.StorageDB.MongoDB;

namespace Deadline.ProxyServer
{
    /// <summary>
    /// A remote connection server's settings in the repository, by machine.
    /// </summary>
    public class ProxyServerSettings : IStoredDocument
    {
        public string ProxyServerName { get; set; } = "";

        /// <summary>
        /// The HTTP port it listens on; 0 leaves it to the command line.
        /// </summary>
        public int Port { get; set; }

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => ProxyServerName;
    }
}
