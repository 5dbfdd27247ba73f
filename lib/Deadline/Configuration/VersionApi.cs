namespace Deadline.Configuration
{
    /// <summary>
    /// The versions of the remote connection server's API: a client names its own in a header; one that
    /// names none (version 0) is served as the oldest.
    /// </summary>
    public static class VersionApi
    {
        public const string ClientRcsHttpHeader = "X-Deadline-Rcs-Api-Version";

        public static int ServerRcsApiMin => 1;

        public static int ServerRcsApiMax => 1;

        /// <summary>
        /// Null when the client's version is served, else why not.
        /// </summary>
        public static string GetVersionCompatibleError( int clientVersion, int min, int max )
        {
            if( clientVersion == 0 || ( clientVersion >= min && clientVersion <= max ) )
            {
                return null;
            }
            return "The client's RCS API version " + clientVersion + " is " + ( clientVersion < min ? "older" : "newer" )
                + " than this server serves (" + min + " to " + max + "): use a client and server of the same version.";
        }
    }
}
