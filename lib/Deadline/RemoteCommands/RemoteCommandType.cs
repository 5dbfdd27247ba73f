namespace Deadline.RemoteCommands
{
    /// <summary>
    /// The commands that the programs send to each other's listeners.
    /// </summary>
    public enum RemoteCommandType
    {
        Unknown,
        Shutdown,
        ShutdownLauncher,
        SetLastTaskAction,
        ShutdownSlave,
        ShutdownPulse,
        ShutdownBalancer,
        ShutdownMonitor,
        ShutdownRemoteConnectionServer,
        ShutdownLicenseForwarder,
        ShutdownWebService,
        ShutdownLocalPulse,
        BalancerStop,
        RenderTask,
        RCS_ShutdownRequest
    }

    /// <summary>
    /// How long a sender waits for the answer, in milliseconds.
    /// </summary>
    public enum RemoteCommandTimeout
    {
        LongOperation = 120000
    }
}
