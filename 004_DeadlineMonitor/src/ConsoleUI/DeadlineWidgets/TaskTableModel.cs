using Deadline.Controllers.Interfaces;
using Deadline.Jobs;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;
using DeadlineMonitor.ConsoleUI.Models;

namespace DeadlineMonitor.ConsoleUI.DeadlineWidgets
{
    /// <summary>
    /// One job's tasks, kept current by the queue controller's task updates.
    /// </summary>
    public class TaskTableModel : StorageTableModel<Task>
    {
        private readonly string m_jobId;

        public TaskTableModel(ToolkitContext ctx, IJobQueueController storage, Job job)
            : base(ctx, t => t.ID)
        {
            m_jobId = job.ID;
            // Rows sort by their text, so task ids are padded to one width to sort in task order.
            int digits = (job.TaskCount - 1).ToString().Length;
            Columns = new ColumnInfo[]
            {
                new ColumnInfo("Task ID", (v) => ((Task)v).TaskID.ToString().PadLeft(digits, '0'), new IntFilterType(), false),
                new ColumnInfo("Frames", (v) => ((Task)v).Frames, false),
                new ColumnInfo("Status", (v) => ((Task)v).Status.ToString(), true),
                new ColumnInfo("Worker", (v) => ((Task)v).SlaveName, false),
                new ColumnInfo("Errors", (v) => ((Task)v).Errors.ToString(), new IntFilterType(), false),
            };
            Follow(h => storage.TaskAutoUpdateEvent += h, h => storage.TaskAutoUpdateEvent -= h);
        }

        protected override bool Includes(Task task)
        {
            return task.JobID == m_jobId;
        }
    }
}
