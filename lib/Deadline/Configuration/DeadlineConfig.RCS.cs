using System;

namespace Deadline.Configuration
{
    /// <summary>
    /// The remote connection server's client settings (deadline.ini keys named as the members).
    /// </summary>
    public static partial class DeadlineConfig
    {
        /// <summary>
        /// Each getter reads the deadline.ini key that shares its name, so renaming a key string
        /// breaks the link to existing files.
        /// </summary>
        public static bool GetRemoteConnectionServerIncognito() => GetBoolValue( "RemoteConnectionServerIncognito" );

        public static bool GetRemoteConnectionServerVerboseLogging() => GetBoolValue( "RemoteConnectionServerVerboseLogging" );

        public static bool GetRemoteConnectionServerLogApiCalls() => GetBoolValue( "RemoteConnectionServerLogApiCalls" );

        public static bool GetRemoteConnectionServerLogApiCaches() => GetBoolValue( "RemoteConnectionServerLogApiCaches" );

        public static bool GetRemoteConnectionServerLogCounters() => GetBoolValue( "RemoteConnectionServerLogCounters" );

        public static bool GetDeadlineEventCounters() => GetBoolValue( "DeadlineEventCounters" );

        public static bool GetIsAWSPortalInstance() => GetBoolValue( "IsAWSPortalInstance" );

        public static bool IsNetworkCompressionEnabledServer() => GetBoolValue( "NetworkCompressionEnabledServer" );

        /// <summary>
        /// "gzip" or "br" (the default).
        /// </summary>
        public static string GetNetworkCompressionProvider() => GetConfigValue( "NetworkCompressionProvider" ) ?? "br";

        public static int GetRemoteConnectionServerListeningPort() => GetIntValue( "RemoteConnectionServerListeningPort" );

        /// <summary>
        /// Stored as the decimal string of the port, e.g. 8080 becomes "8080", which the matching
        /// integer getter reads back.
        /// </summary>
        public static void SetRemoteConnectionServerListeningPort( int port ) => SetConfigValue( "RemoteConnectionServerListeningPort", port.ToString() );

        public static void SetRemoteConnectionServerProcessID( int processId ) => SetConfigValue( "RemoteConnectionServerProcessID", processId.ToString() );

        public static int GetRemoteConnectionServerProcessID() => GetIntValue( "RemoteConnectionServerProcessID" );

        public static int[] GetInstalledVersionIntArray()
        {
            Version version = typeof( DeadlineConfig ).Assembly.GetName().Version;
            return new[] { version.Major, version.Minor, version.Build, version.Revision };
        }
    }
}
