namespace Deadline.RCS.Http
{
    /// <summary>
    /// How the process's HTTP server serves; the server sets it from what it was given.
    /// </summary>
    public static class HttpServerContext
    {
        public static bool EnableRequestDataLogging { get; set; }

        public static bool LocalLoopbackOnly { get; internal set; }

        public static bool TLSEnabled { get; internal set; }
    }
}
