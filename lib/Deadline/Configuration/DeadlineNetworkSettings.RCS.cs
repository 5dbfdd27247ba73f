namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        public bool EnableProxyServerVerboseLogging { get; set; }

        /// <summary>
        /// Days that the remote connection server's logs are kept.
        /// </summary>
        public int ProxyLogHistoryLength { get; set; } = 7;

        public bool UseFullyQualifiedDomainNames { get; set; }

        /// <summary>
        /// The clients that the remote connection server answers; all, by default.
        /// </summary>
        public DeadlineNetworkFilters NetworkFilters { get; set; } = new DeadlineNetworkFilters();
    }
}
