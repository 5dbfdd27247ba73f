namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// Seconds between the licence forwarder's reports of itself.
        /// </summary>
        public int LicenseForwarderInfoUpdateInterval { get; set; } = 10;

        /// <summary>
        /// Days that a licence forwarder's logs are kept.
        /// </summary>
        public int LicenseForwarderLogHistoryLength { get; set; } = 7;
    }
}
