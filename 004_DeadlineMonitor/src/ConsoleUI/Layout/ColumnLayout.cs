using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.Layout
{
    /// <summary>
    /// Stacks its visible children top to bottom at full width. The others get their recommended
    /// heights and the first child takes what is left; an invisible child takes no room.
    /// </summary>
    public class ColumnLayout : Widget
    {
        public ColumnLayout(ToolkitContext ctx, Size size, Point origin)
            : base(ctx, size, origin, false)
        {
        }

        public override int GetRecommendedHeight(int width)
        {
            return m_children.Where(c => c.Visible).Sum(c => c.GetRecommendedHeight(width));
        }

        protected override void OnResize(Size newSize)
        {
            WidgetSize = newSize;
            List<Widget> visible = m_children.Where(c => c.Visible).ToList();
            int[] heights = visible.Select(c => c.GetRecommendedHeight(newSize.Width)).ToArray();
            if (heights.Length > 0)
            {
                heights[0] = Math.Max(0, newSize.Height - heights.Skip(1).Sum());
            }
            int y = 0;
            for (int i = 0; i < visible.Count; ++i)
            {
                visible[i].Origin = new Point(0, y);
                visible[i].DispatchResize(new Size(newSize.Width, heights[i]));
                y += heights[i];
            }
        }
    }
}
