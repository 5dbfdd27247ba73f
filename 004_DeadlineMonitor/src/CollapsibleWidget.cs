/*
 * Wraps a table widget and a second widget in a column layout, with the second widget hidden at
 * first. Pressing F shows or hides it, then queues a layout reset and a redraw, because a change
 * in visibility changes the column's height.
 */
using System;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Layout;

class CollapsibleWidget : Widget
{
    private Widget m_collapsible;
    private Widget m_root;

    public CollapsibleWidget(Widget table, Widget collapsible, ToolkitContext ctx, Size size, Point origin)
        : base(ctx, size, origin, false)
    {
        m_root = new ColumnLayout(ctx, size, origin);
        m_collapsible = collapsible;
        m_collapsible.Visible = false;
        m_root.AddChild(table);
        m_root.AddChild(collapsible);
        AddChild(m_root);
    }

    public override int GetRecommendedHeight(int width)
    {
        return m_root.GetRecommendedHeight(width);
    }

    protected override bool OnKeypress(ConsoleKeyInfo key)
    {
        if (key.Key == ConsoleKey.F)
        {
            m_collapsible.Visible = !m_collapsible.Visible;
            m_context.Manager.QueueResetLayout();
            m_context.Manager.QueueRedraw();
            // Returning true marks F as handled; every other key gets false.
            return true;
        }
        return false;
    }
}
