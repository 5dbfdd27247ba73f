namespace Deadline.Configuration
{
    public partial class DeadlineNetworkSettings
    {
        /// <summary>
        /// How many workers of the start throttle queue may start at once; none are held back when not positive.
        /// </summary>
        public int ThrottleQueueLimit { get; set; }

        /// <summary>
        /// Seconds after its last update that a worker's place in the start throttle queue times out.
        /// </summary>
        public int ThrottleQueueTimeout { get; set; } = 300;
    }
}
