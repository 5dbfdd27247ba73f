namespace Deadline.Configuration
{
    public static class FeatureFlags
    {
        /// <summary>
        /// Whether workers take part in an autoscaling fleet; there is none here.
        /// </summary>
        public static bool AutoscalingWorkerFleet { get; } = false;
    }
}
