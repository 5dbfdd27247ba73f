namespace Deadline.LegacySerializationModels
{
    /// <summary>
    /// The landing reply of the legacy API: which server this is and what it serves.
    /// </summary>
    public class ProxyServiceInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string MachineName { get; set; }

        public string Repository { get; set; }

        public int RcsApiMin { get; set; }

        public int RcsApiMax { get; set; }
    }
}
