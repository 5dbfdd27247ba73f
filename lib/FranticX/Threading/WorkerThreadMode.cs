namespace FranticX.Threading
{
    /// <summary>
    /// The state of a program's work thread.
    /// </summary>
    public enum WorkerThreadMode
    {
        NeedsInitializing,
        Started,
        NeedToExit,
        WorkerShutdown,
        Paused,
        ShuttingDown,
        Stopping,
        Error,
        Offline,
        MODE_INIT,
        MODE_RELOADCONFIGURATION
    }
}
