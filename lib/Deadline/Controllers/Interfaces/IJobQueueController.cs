using Deadline.Jobs;

namespace Deadline.Controllers.Interfaces
{
    /// <summary>
    /// The job queue as its followers see it: once auto-updating has started, what changes in the jobs and in
    /// their tasks. A new subscriber first gets every current job (or task) as new.
    /// </summary>
    public interface IJobQueueController
    {
        event AutoUpdateEventHandler<Job> AutoUpdateEvent;

        event AutoUpdateEventHandler<Task> TaskAutoUpdateEvent;
    }
}
