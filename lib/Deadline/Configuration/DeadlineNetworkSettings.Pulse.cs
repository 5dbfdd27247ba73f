namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// Days that a Pulse's logs are kept.
        /// </summary>
        public int PulseLogHistoryLength { get; set; } = 7;

        /// <summary>
        /// Days that a Balancer's logs are kept.
        /// </summary>
        public int BalancerLogHistoryLength { get; set; } = 7;

        /// <summary>
        /// Minutes without an update after which the primary Pulse marks a running worker Stalled and requeues its
        /// tasks.
        /// </summary>
        public int StalledSlaveTimeout { get; set; } = 10;
    }
}
