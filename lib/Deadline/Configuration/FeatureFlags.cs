namespace Deadline.Configuration
{
    public static class FeatureFlags
    {
        /// <summary>
        /// Whether workers take part in autoscaling fleets: AutoscalingWorkerFleet=true in the client's deadline.ini.
        /// </summary>
        public static bool AutoscalingWorkerFleet => DeadlineConfig.GetBoolValue( "AutoscalingWorkerFleet" );
    }
}
