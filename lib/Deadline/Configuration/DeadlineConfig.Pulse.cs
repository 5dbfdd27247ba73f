namespace Deadline.Configuration
{
    /// <summary>
    /// The Pulse's and the Balancer's records in the client settings: the ports they listen on and their
    /// processes, where "-shutdown" and the Launcher find them.
    /// </summary>
    public static partial class DeadlineConfig
    {
        public const string PulseAppName = "deadlinepulse";
        public const string BalancerAppName = "deadlinebalancer";

        /// <summary>
        /// Each getter reads the key its setter writes. Renaming the key in only one of them would
        /// lose the value.
        /// </summary>
        public static int GetPulseLocalListeningPort()
        {
            return GetIntValue( "PulseLocalListeningPort" );
        }

        public static void SetPulseLocalListeningPort( int port )
        {
            // Ports and process IDs are stored as text and read back as integers.
            SetConfigValue( "PulseLocalListeningPort", port.ToString() );
        }

        public static int GetPulseProcessID()
        {
            return GetIntValue( "PulseProcessID" );
        }

        public static void SetPulseProcessID( int processId )
        {
            SetConfigValue( "PulseProcessID", processId.ToString() );
        }

        public static int GetBalancerListeningPort()
        {
            return GetIntValue( "BalancerListeningPort" );
        }

        public static void SetBalancerListeningPort( int port )
        {
            SetConfigValue( "BalancerListeningPort", port.ToString() );
        }

        public static int GetBalancerProcessID()
        {
            return GetIntValue( "BalancerProcessID" );
        }

        public static void SetBalancerProcessID( int processId )
        {
            SetConfigValue( "BalancerProcessID", processId.ToString() );
        }
    }
}
