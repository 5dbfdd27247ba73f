using System;

using Deadline.StorageDB.MongoDB;

namespace Deadline.Cloud
{
    /// <summary>
    /// A region of a cloud provider that the Balancers start instances in, by its cloud ID.
    /// </summary>
    public partial class CloudRegion : IStoredDocument
    {
        public string ID { get; set; } = "";

        public string Name { get; set; } = "";

        public DateTime LastWriteTime { get; set; }
    }

    public enum InstanceStatus
    {
        Unknown,
        Pending,
        Running,
        Stopping,
        Stopped,
        Terminated
    }

    /// <summary>
    /// A virtual machine that a Balancer started, by its VM instance ID.
    /// </summary>
    public class CloudInstance : IStoredDocument
    {
        public string ID { get; set; } = "";

        public string HostName { get; set; } = "";

        public string CloudID { get; set; } = "";

        public string Group { get; set; } = "";

        public InstanceStatus Status { get; set; }

        public DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// A group of the farm whose jobs the instances of a cloud region render.
    /// </summary>
    public partial class GroupMapping
    {
        public string CloudID { get; set; } = "";

        public string Group { get; set; } = "";
    }
}
