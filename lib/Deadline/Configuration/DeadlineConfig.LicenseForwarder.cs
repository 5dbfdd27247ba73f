namespace Deadline.Configuration
{
    /// <summary>
    /// The licence forwarder's client settings and the records it leaves for the other programs.
    /// </summary>
    public static partial class DeadlineConfig
    {
        /// <summary>
        /// The settings file key that holds the licence server's address (http://host:port/), which the forwarder
        /// sends the licence requests to.
        /// </summary>
        public const string LicenseServerKey = "LicenseServer";

        public static string GetSSLPathForLicenseForwarder()
        {
            return GetConfigValue( "LicenseForwarderSSLPath" ) ?? "";
        }

        public static void SetSSLPathForLicenseForwarder( string path )
        {
            SetConfigValue( "LicenseForwarderSSLPath", path );
        }

        public static int GetLicenseForwarderListeningPort()
        {
            return GetIntValue( "LicenseForwarderListeningPort" );
        }

        public static void SetLicenseForwarderListeningPort( int port )
        {
            SetConfigValue( "LicenseForwarderListeningPort", port.ToString() );
        }

        public static int GetLicenseForwarderProcessID()
        {
            return GetIntValue( "LicenseForwarderProcessID" );
        }

        public static void SetLicenseForwarderProcessID( int processId )
        {
            SetConfigValue( "LicenseForwarderProcessID", processId.ToString() );
        }
    }
}
