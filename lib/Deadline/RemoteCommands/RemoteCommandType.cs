namespace Deadline.RemoteCommands
{
    /// <summary>
    /// The commands that the programs send to each other's listeners.
    /// </summary>
    public enum RemoteCommandType
    {
        Unknown,
        Shutdown,
        ShutDownLauncher,
        SetLastTaskAction,
        RCS_ShutdownRequest,
        RenderTask
    }
}
