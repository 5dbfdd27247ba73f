/*
 * Draws a checkbox-style label, "[x]" or "[ ]" plus a space and the content, and on Enter flips
 * its state before running the supplied action and queuing a redraw. Its size is set once at
 * construction from that label's length and one row.
 */
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that represents a binary state of on or off.
    /// When activated with Enter, will switch from on to off (or vice versa) and invoke an Action.
    /// </summary>
    public class ToggleButton : Widget
    {
        private const int _minHeight = 1;
        private const string _onText = "[x]";
        private const string _offText = "[ ]";

        private String _content;
        private Action _onToggle;
        private bool _isOn;

        public ToggleButton(
            string content,
            Action onToggle,
            ToolkitContext ctx,
            Point origin,
            bool on = false
            )
            : base(ctx, new(0, 0), origin, true)
        {
            // A null content or action throws, but an empty content string is accepted.
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content), $"{nameof(content)} must not be null");
            }
            if (onToggle == null)
            {
                throw new ArgumentNullException(nameof(onToggle), $"{nameof(onToggle)} must not be null");
            }
            else
            {
                _content = content;
            }
            _onToggle = onToggle;
            IsOn = on;
            // Both markers are three characters, so toggling never changes this width; content
            // "Go" gives "[ ] Go", width 6.
            this.WidgetSize = new(this.CompleteText().Length, _minHeight);
        }

        public bool IsOn
        {
            get { return _isOn; }
            // Setting IsOn neither runs the action nor queues a redraw; only Enter does both, so a
            // caller that sets it directly must arrange its own redraw.
            set
            {
                _isOn = value;
            }
        }

        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            switch (key.Key)
            {
                case ConsoleKey.Enter:
                    // The state flips before the action runs, so the action sees the new value of
                    // IsOn.
                    IsOn = !IsOn;
                    _onToggle?.Invoke();
                    m_context.Manager.QueueRedraw();
                    break;
                default:
                    return false;
            }
            return true;
        }

        protected override void OnDraw(ICanvas canvas)
        {
            canvas.CursorPosition = Origin;
            canvas.Write(CompleteText(), InFocus);
        }

        private string CompleteText()
        {
            string result = "";
            result += IsOn ? _onText : _offText;
            result += " ";
            result += _content;
            return result;
        }
    }
}
