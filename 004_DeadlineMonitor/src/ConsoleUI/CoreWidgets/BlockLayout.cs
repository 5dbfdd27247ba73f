using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// Stacks its visible children in order inside a padding. Each child keeps the column and the
    /// row of the origin it was added with, but starts no higher than the bottom of the child
    /// before it, so children added at (0,0) come out one below the other. The last child takes
    /// the height that is left.
    /// </summary>
    public class BlockLayout : Widget
    {
        private readonly int m_padding;
        private Dictionary<Widget, Point> m_requestedOrigins = new Dictionary<Widget, Point>();

        public BlockLayout(ToolkitContext ctx, Size size, Point origin, int padding)
            : base(ctx, size, origin, false)
        {
            m_padding = padding;
        }

        public override int GetRecommendedHeight(int width)
        {
            return Arrange(new Size(width, 0), false);
        }

        protected override void OnResize(Size newSize)
        {
            WidgetSize = newSize;
            Arrange(newSize, true);
        }

        /// <summary>
        /// Returns the bottom of the last child plus the padding.
        /// </summary>
        private int Arrange(Size size, bool place)
        {
            // Layout overwrites the origins, so the ones the children came with are kept here.
            m_requestedOrigins = m_children.ToDictionary(c => c, c => m_requestedOrigins.TryGetValue(c, out Point p) ? p : c.Origin);
            List<Widget> visible = m_children.Where(c => c.Visible).ToList();
            int bottom = m_padding;
            for (int i = 0; i < visible.Count; ++i)
            {
                Point requested = m_requestedOrigins[visible[i]];
                int x = m_padding + requested.X;
                int top = Math.Max(m_padding + requested.Y, bottom);
                int width = Math.Max(0, size.Width - m_padding - x);
                int height = visible[i].GetRecommendedHeight(width);
                if (place)
                {
                    if (i == visible.Count - 1)
                    {
                        height = Math.Max(0, size.Height - m_padding - top);
                    }
                    visible[i].Origin = new Point(x, top);
                    visible[i].DispatchResize(new Size(width, height));
                }
                bottom = top + height;
            }
            return bottom + m_padding;
        }
    }
}
