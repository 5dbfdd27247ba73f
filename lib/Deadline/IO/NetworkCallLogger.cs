namespace Deadline.IO
{
    /// <summary>
    /// Whether the process keeps metrics of its network calls.
    /// </summary>
    public static class NetworkCallLogger
    {
        public static bool TrackCallMetrics { get; set; }
    }
}
