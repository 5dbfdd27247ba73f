using Deadline.Controllers;
using Deadline.Slaves;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;

namespace DeadlineMonitor.ConsoleUI.Models
{
    /// <summary>
    /// The workers as they report themselves, kept current by the worker storage's updates.
    /// </summary>
    public class SlaveTableModel : StorageTableModel<SlaveInfo>
    {
        /// <summary>
        /// Rows are keyed by worker name.
        /// </summary>
        public SlaveTableModel(ToolkitContext ctx, SlaveStorage storage)
            : base(ctx, s => s.Name)
        {
            // Only the two task counts use IntFilterType, so "> 9" filters them as numbers.
            Columns = new ColumnInfo[]
            {
                new ColumnInfo("Name", (v) => ((SlaveInfo)v).Name, false),
                new ColumnInfo("Status", (v) => ((SlaveInfo)v).Status.ToString(), true),
                new ColumnInfo("Machine Name", (v) => ((SlaveInfo)v).MachineName, false),
                new ColumnInfo("Job Name", (v) => ((SlaveInfo)v).CurrentJobName, false),
                new ColumnInfo("Task ID", (v) => ((SlaveInfo)v).CurrentTaskID, false),
                new ColumnInfo("Completed Tasks", (v) => ((SlaveInfo)v).CompletedTasks.ToString(), new IntFilterType(), false),
                new ColumnInfo("Failed Tasks", (v) => ((SlaveInfo)v).FailedTasks.ToString(), new IntFilterType(), false),
                new ColumnInfo("Last Message", (v) => ((SlaveInfo)v).LastMessage, false),
            };
            // Passing both the subscribe and the unsubscribe lets the model detach its handler
            // from the storage's updates later.
            Follow(h => storage.AutoUpdateEvent += h, h => storage.AutoUpdateEvent -= h);
        }
    }
}
