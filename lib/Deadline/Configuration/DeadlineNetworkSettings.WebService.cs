namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// The port the web service listens on when its command line gives none.
        /// </summary>
        public int WebServiceListeningPort { get; set; } = 8081;

        /// <summary>
        /// Whether web service requests must name a user and the user's web service password (HTTP Basic).
        /// </summary>
        public bool WebServiceRequireAuthentication { get; set; }

        public bool WebServiceAllowEmptyPasswords { get; set; }

        public bool EnableWebServiceVerboseLogging { get; set; }

        /// <summary>
        /// Days that the web service's logs are kept.
        /// </summary>
        public int WebServiceLogHistoryLength { get; set; } = 7;
    }
}
