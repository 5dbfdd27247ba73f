using Deadline.Jobs;
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.DeadlineWidgets;
using DeadlineMonitor.ConsoleUI.Models;

namespace DeadlineMonitor
{
    /// <summary>
    /// The jobs' table. Enter on the selected job opens its tasks in a temporary tab of the
    /// nearest tab group; Esc, N or P there goes back.
    /// </summary>
    public class JobTable : Table
    {
        private readonly JobTableModel m_jobModel;

        public JobTable(ToolkitContext ctx, Size size, Point origin, JobTableModel model)
            : base(ctx, size, origin, model, true)
        {
            m_jobModel = model;
        }

        protected override void OnSelect(int rowIndex)
        {
            // An empty table still keeps a selection index.
            if (rowIndex >= m_model.GetNumRows())
            {
                return;
            }
            Job job = (Job)m_model.GetRow(rowIndex);
            TaskTableModel tasks = new TaskTableModel(m_context, m_jobModel.Storage, job);
            JobTasksWidget view = new JobTasksWidget(job, tasks, m_context, WidgetSize, new Point(0, 0));
            TabGroup.GetNearestTabGroup(this)?.AddTempTab(view, "Tasks");
        }
    }
}
