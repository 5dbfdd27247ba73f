using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using System;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.Layout
{
    /// <summary>
    /// Places its visible children left to right at their own sizes, one space apart, and starts a
    /// new row where the width runs out.
    /// </summary>
    public class FlowLayout : Widget
    {
        public FlowLayout(ToolkitContext ctx, Size size, Point origin)
            : base(ctx, size, origin, false)
        {
        }

        public override int GetRecommendedHeight(int width)
        {
            return Arrange(width, false);
        }

        protected override void OnResize(Size newSize)
        {
            WidgetSize = newSize;
            Arrange(newSize.Width, true);
        }

        /// <summary>
        /// Returns the height of the rows.
        /// </summary>
        private int Arrange(int width, bool place)
        {
            int x = 0;
            int y = 0;
            int rowHeight = 0;
            foreach (Widget child in m_children.Where(c => c.Visible))
            {
                if (x > 0 && x + child.WidgetSize.Width > width)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                if (place)
                {
                    child.Origin = new Point(x, y);
                }
                x += child.WidgetSize.Width + 1;
                rowHeight = Math.Max(rowHeight, child.WidgetSize.Height);
            }
            return y + rowHeight;
        }
    }
}
