using System;

using Deadline.Controllers;
using Deadline.StorageDB.MongoDB;

namespace Deadline.Balancer
{
    /// <summary>
    /// What a Balancer reports of itself to the repository.
    /// </summary>
    public partial class BalancerInfo : IStoredDocument
    {
        public string Name { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;
    }

    /// <summary>
    /// A Balancer's settings; one Balancer is the primary, which scales the cloud instances.
    /// </summary>
    public class BalancerSettings : IPrimarySettings
    {
        public string Name { get; set; } = "";

        public bool PrimaryBalancer { get; set; }

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;

        bool IPrimarySettings.Primary { get => PrimaryBalancer; set => PrimaryBalancer = value; }
    }

    public class BalancerInfoSettings : InfoSettings<BalancerInfo, BalancerSettings>
    {
    }
}
