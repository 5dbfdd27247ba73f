/*
 * Draws fixed text, one row tall and as wide as the text, never highlighted and not focusable.
 */
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Layout;
using DeadlineMonitor.ConsoleUI.Canvas;
using System;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    public class Label : Widget
    {
        private string m_content;

        public Label(string content, ToolkitContext ctx, Point origin)
            : base(ctx, new Size(0, 0), origin, false)
        {
            if (content == null) { throw new ArgumentNullException("content", "content must not be null"); }
            m_content = content;
            WidgetSize = new Size(content.Length, 1);
        }

        protected override void OnDraw(ICanvas canvas)
        {
            canvas.CursorPosition = Origin;
            canvas.Write(m_content, false);
        }
    }
}
