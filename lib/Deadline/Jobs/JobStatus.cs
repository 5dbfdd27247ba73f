namespace Deadline.Jobs
{
    /// <summary>
    /// Unknown is member 0, the value of a default or unset status.
    /// </summary>
    public enum JobStatus
    {
        Unknown,
        Active,
        Suspended,
        Completed,
        Failed,
        Pending
    }

    public enum TaskStatus
    {
        Unknown,
        Queued,
        Rendering,
        Completed,
        Failed,
        Suspended,
        Pending
    }
}
