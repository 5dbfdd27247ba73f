using System;

namespace Deadline.LicenseForwarder
{
    /// <summary>
    /// What a licence forwarder reports of itself, by machine name.
    /// </summary>
    public class LicenseForwarderInfo
    {
        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public LicenseForwarderStatus Status { get; set; }

        public DateTime LastUpdate { get; set; }
    }

    /// <summary>
    /// A licence forwarder's settings in the repository, by machine name.
    /// </summary>
    public class LicenseForwarderSettings
    {
        public string Name { get; set; }

        /// <summary>
        /// The port that it listens on for licence requests; 0 for the default.
        /// </summary>
        public int Port { get; set; }
    }
}
