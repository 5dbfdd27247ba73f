/*
 * A focusable button drawn as its text inside "[ " and " ]", highlighted while focused, which
 * calls its press action on Enter. For example, content "OK" gives a width of 6.
 */
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Canvas;
using System;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    public class PushButton : Widget
    {
        private string m_content;
        private Action m_onPress;

        public PushButton(string content, Action onPress, ToolkitContext ctx, Point origin)
            : base(ctx, new Size(("[ " + content + " ]").Length, 1), origin, true)
        {
            if (content == null) { throw new ArgumentNullException("content", "content must not be null"); }
            if (onPress == null) { throw new ArgumentNullException("onPress", "onPress must not be null"); }
            m_content = content;
            m_onPress = onPress;
        }

        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            // Only Enter is consumed; other keys return false.
            if(key.Key == ConsoleKey.Enter)
            {
                m_onPress?.Invoke();
                return true;
            }
            return false;
        }

        protected override void OnDraw(ICanvas canvas)
        {
            canvas.CursorPosition = Origin;
            canvas.Write("[ " + m_content + " ]", InFocus);
        }
    }
}
