using System;

using Deadline.Controllers;
using Deadline.StorageDB.MongoDB;

namespace Deadline.LicenseForwarder
{
    /// <summary>
    /// What a licence forwarder reports of itself, by machine name.
    /// </summary>
    public class LicenseForwarderInfo : IStoredDocument
    {
        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public LicenseForwarderStatus Status { get; set; }

        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// The region of the farm that it serves; none for the whole farm.
        /// </summary>
        public string Region { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;
    }

    /// <summary>
    /// A licence forwarder's settings in the repository, by machine name; one forwarder of each region is its primary.
    /// </summary>
    public class LicenseForwarderSettings : IPrimarySettings
    {
        public string Name { get; set; }

        /// <summary>
        /// The port that it listens on for licence requests; 0 for the default.
        /// </summary>
        public int Port { get; set; }

        public string Region { get; set; } = "";

        public bool PrimaryLicenseForwarder { get; set; }

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => Name;

        bool IPrimarySettings.Primary { get => PrimaryLicenseForwarder; set => PrimaryLicenseForwarder = value; }

        string IPrimarySettings.PrimaryScope => Region ?? "";
    }

    public class LicenseForwarderInfoSettings : InfoSettings<LicenseForwarderInfo, LicenseForwarderSettings>
    {
    }
}
