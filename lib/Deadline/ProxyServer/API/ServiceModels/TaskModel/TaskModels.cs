using System.Collections.Generic;

using Deadline.Jobs;

namespace Deadline.ProxyServer.API.ServiceModels.TaskModel
{
    public class TaskProgressModel
    {
        public string JobID { get; set; } = "";
        public int TaskID { get; set; }
        public double Progress { get; set; }
        public string RenderInfo { get; set; } = "";
    }

    /// <summary>
    /// In: the worker. Out: the job and the task it took (null when none waits).
    /// </summary>
    public class TaskDequeueModel
    {
        public string SlaveName { get; set; } = "";
        public Job Job { get; set; }
        public Task Task { get; set; }
    }

    /// <summary>
    /// In: the statuses to count (none: every status). Out: the count of each.
    /// </summary>
    public class TaskStatusCountModel
    {
        public Dictionary<TaskStatus, int> Counts { get; set; } = new Dictionary<TaskStatus, int>();
    }
}
