namespace Deadline.Configuration
{
    /// <summary>
    /// The web service's client settings and the records it leaves for the other programs (deadline.ini keys
    /// named as the members).
    /// </summary>
    public static partial class DeadlineConfig
    {
        public static bool GetWebServiceLogApiCalls() => GetBoolValue( "WebServiceLogApiCalls" );

        public static bool GetWebServiceLogApiCaches() => GetBoolValue( "WebServiceLogApiCaches" );

        public static int GetWebServiceListeningPort() => GetIntValue( "WebServiceListeningPort" );

        public static void SetWebServiceListeningPort( int port ) => SetConfigValue( "WebServiceListeningPort", port.ToString() );

        public static int GetWebServiceProcessID() => GetIntValue( "WebServiceProcessID" );

        public static void SetWebServiceProcessID( int processId ) => SetConfigValue( "WebServiceProcessID", processId.ToString() );
    }
}
