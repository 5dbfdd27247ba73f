namespace Deadline.Configuration
{
    /// <summary>
    /// The Launcher's records in the client settings: its ports and process, where "-shutdown" finds them, and
    /// whether it starts the Worker without being asked (LaunchSlaveAtStartup=true).
    /// </summary>
    public static partial class DeadlineConfig
    {
        public static int GetLauncherListeningPort()
        {
            return GetIntValue( "LauncherListeningPort" );
        }

        public static void SetLauncherListeningPort( int port )
        {
            SetConfigValue( "LauncherListeningPort", port.ToString() );
        }

        public static int GetLauncherLocalListeningPort()
        {
            return GetIntValue( "LauncherLocalListeningPort" );
        }

        public static void SetLauncherLocalListeningPort( int port )
        {
            SetConfigValue( "LauncherLocalListeningPort", port.ToString() );
        }

        public static int GetLauncherProcessID()
        {
            return GetIntValue( "LauncherProcessID" );
        }

        public static void SetLauncherProcessID( int processId )
        {
            SetConfigValue( "LauncherProcessID", processId.ToString() );
        }

        public static bool GetLaunchSlaveAtStartup()
        {
            return GetBoolValue( "LaunchSlaveAtStartup" );
        }
    }
}
