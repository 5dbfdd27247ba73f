using System;

using Deadline.Jobs;

namespace Deadline.StorageDB.InternalClasses
{
    /// <summary>
    /// What choosing a job to render looks at.
    /// </summary>
    public class Internal_JobChooserStub
    {
        public Internal_JobChooserStub()
        {
        }

        public Internal_JobChooserStub( Job job, int queuedTasks )
        {
            JobID = job.ID;
            Status = job.Status;
            Priority = job.Priority;
            JobPool = job.JobPool;
            JobGroup = job.JobGroup;
            SubmitDateTime = job.SubmitDateTime;
            QueuedTasks = queuedTasks;
        }

        public string JobID { get; set; } = "";
        public JobStatus Status { get; set; }
        public int Priority { get; set; }
        public string JobPool { get; set; } = "";
        public string JobGroup { get; set; } = "";
        public DateTime SubmitDateTime { get; set; }
        public int QueuedTasks { get; set; }
    }

    /// <summary>
    /// A job in a worker's queue, in the order the worker takes them.
    /// </summary>
    public class Internal_JobQueueEntry : Internal_JobChooserStub
    {
        public Internal_JobQueueEntry()
        {
        }

        public Internal_JobQueueEntry( Job job, int queuedTasks ) : base( job, queuedTasks )
        {
        }
    }
}
