namespace Deadline.Slaves
{
    public enum SlaveStatus
    {
        Unknown,
        Idle,
        Rendering,
        Stopped,
        Stalled
    }

    /// <summary>
    /// What a worker does once its current task is done.
    /// </summary>
    public enum SlaveOnLastTaskComplete
    {
        Continue,
        StopSlave,
        RestartSlave,
        RestartSlaveAfterTask,
        RestartMachine,
        RestartMachineAfterTask,
        ShutdownMachine,
        ShutdownMachineAfterTask,
        IdleShutdown,
        IdleSuspend,
        MachineRestart,
        MachineSuspend,
        ShutdownMachineAutoscalingWorkerScalingIn
    }
}
