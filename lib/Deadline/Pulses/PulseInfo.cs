using System;

using Deadline.Controllers;
using Deadline.StorageDB.MongoDB;

namespace Deadline.Pulses
{
    /// <summary>
    /// What a Pulse reports of itself to the repository.
    /// </summary>
    public partial class PulseInfo : IStoredDocument
    {
        public string Name { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;
    }

    /// <summary>
    /// A Pulse's settings; one Pulse is the primary, which does the repository-wide work.
    /// </summary>
    public class PulseSettings : IPrimarySettings
    {
        public string Name { get; set; } = "";

        public bool PrimaryPulse { get; set; }

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;

        bool IPrimarySettings.Primary { get => PrimaryPulse; set => PrimaryPulse = value; }
    }

    public class PulseInfoSettings : InfoSettings<PulseInfo, PulseSettings>
    {
    }
}
