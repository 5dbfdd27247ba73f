using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.DeadlineWidgets;
using DeadlineMonitor.ConsoleUI.Layout;

/// <summary>
/// Shows the tasks of one job: a heading with the job's name and ID above a task table whose filter
/// panel starts hidden and is toggled with F. It owns the task model and disposes it with itself.
/// </summary>
class JobTasksWidget : Widget
{
    private TaskTableModel m_taskModel;
    private string m_id;
    private string m_name;
    private Widget m_root;

    public JobTasksWidget(Deadline.Jobs.Job job, TaskTableModel taskModel, ToolkitContext ctx, Size size, Point origin) : base(ctx, size, origin, false)
    {
        // The table, filter panel and collapsible wrapper are all given this 10x10 size and origin
        // (0,0).
        Size root_size = new Size(10, 10);
        Point root_origin = new Point(0, 0);
        m_taskModel = taskModel;
        this.m_id = job.ID;
        this.m_name = job.Name;
        // Create layout and sub widgets
        m_root = new BlockLayout(ctx, root_size, new Point(0, 0), 0);

        Label label = new Label($"Showing tasks for Job: {m_name} (id {m_id})", m_context, root_origin);
        Table table = new Table(m_context, root_size, root_origin, taskModel, false);
        TableFilterPanel filterWidget = new TableFilterPanel(m_context, root_size, root_origin, taskModel);
        CollapsibleWidget filterView = new CollapsibleWidget(table, filterWidget, ctx, root_size, root_origin);
        // Add children to layout
        m_root.AddChild(label);
        m_root.AddChild(filterView);
        AddChild(m_root);
    }

    /// <summary>
    /// Height is delegated to the block layout holding the heading and the table.
    /// </summary>
    public override int GetRecommendedHeight(int width)
    {
        return m_root.GetRecommendedHeight(width);
    }

    protected override void Dispose(bool disposing)
    {
        if (!m_disposed)
        {
            if (disposing)
            {
                // Disposing this widget disposes the task model passed to its constructor, so the
                // model must not be used elsewhere afterwards.
                m_taskModel.Dispose();
            }

            m_disposed = true;
        }

        // Base disposal still runs after the model is released.
        base.Dispose(disposing);
    }
}
