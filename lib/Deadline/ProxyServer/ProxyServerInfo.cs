using System;

using Deadline.Controllers;
using Deadline.StorageDB.MongoDB;

namespace Deadline.ProxyServer
{
    /// <summary>
    /// Unknown is the first member, so it is the status of a new ProxyServerInfo until one is set.
    /// </summary>
    public enum ProxyServerStatus
    {
        Unknown,
        Started,
        Stopping,
        Stopped
    }

    /// <summary>
    /// What a running remote connection server reports of itself and its machine.
    /// </summary>
    public class ProxyServerInfo : IStoredDocument
    {
        public string ProxyServerName { get; set; } = "";
        public string HostName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Version { get; set; } = "";
        public string Type { get; set; } = "";
        public ProxyServerStatus ProxyServerStatus { get; set; }
        public DateTime StateDateTime { get; set; }
        public int HTTPPort { get; set; }
        public int TLSPort { get; set; }
        public bool IsAWSPortalInstance { get; set; }
        public string IPAddress { get; set; } = "";
        public string MACAddress { get; set; } = "";
        public int ProcessorSpeed { get; set; }
        public string ProcessorArchitecture { get; set; } = "";
        public int CPUs { get; set; }
        public long Memory { get; set; }
        public string OSShortName { get; set; } = "";
        public string VideoCard { get; set; } = "";
        public int UpTimeSeconds { get; set; }
        public int CPUUsage { get; set; }
        public long FreeMemory { get; set; }
        public long NetworkSent { get; set; }
        public long NetworkReceived { get; set; }
        public long SwapUsage { get; set; }
        public long DiskReads { get; set; }
        public long DiskWrites { get; set; }
        public long DiskSpace { get; set; }
        public string DiskSpaceString { get; set; } = "";
        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// The server name is the stored id, so two servers with the same name share one record.
        /// </summary>
        string IStoredDocument.ID => ProxyServerName;
    }

    /// <summary>
    /// Pairs a server's reported info with its settings under one name.
    /// </summary>
    public class ProxyServerInfoSettings : InfoSettings<ProxyServerInfo, ProxyServerSettings>
    {
    }
}
