/*
 * Implements a single-line selector that shows the current option and, on Enter, opens a popup
 * list attached to the root widget. While the popup exists it receives every key and the dropdown
 * itself draws nothing. The popup reports its confirmed index through a close callback, which
 * removes and disposes it, applies the choice and queues a redraw. Losing focus closes an open
 * popup the same way.
 */
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Canvas;
using System;
using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    public class Dropdown : Widget
    {
        private const int m_minimumHeight = 1;
        private List<string> m_options;
        private int m_selected;
        private Action m_onSelect;
        private Action m_onDropdownClose;
        private DropdownPopup m_popup;

        public Dropdown(List<string> options, Action onSelect, ToolkitContext ctx, Point origin)
            : base(ctx, new Size(0, m_minimumHeight), origin, true)
        {
            if (options == null) { throw new ArgumentNullException("options", "options must not be null"); }
            if (onSelect == null) { throw new ArgumentNullException("onSelect", "onSelect must not be null"); }
            m_onSelect = onSelect;
            m_onDropdownClose = OnDropdownClose;
            m_popup = null;
            m_options = options;
            // Width follows the displayed option; index 0 is shown first because the selection
            // starts at 0.
            if (options.Count > 0)
            {
                WidgetSize = new Size(options[0].Length, m_minimumHeight);
            }
        }

        public List<string> Options { set { m_options = value; } }

        public int Selected
        {
            get { return m_selected; }
            private set
            {
                // Only a real change resizes the widget and fires the select callback, so
                // confirming the current option is silent.
                if (value != m_selected)
                {
                    m_selected = value;
                    WidgetSize = new Size(m_options[m_selected].Length, m_minimumHeight);
                    m_onSelect?.Invoke();
                }
            }
        }

        protected override void OnDraw(ICanvas canvas)
        {
            // While the popup is open it covers the dropdown's spot, so the dropdown skips
            // drawing.
            if (m_popup == null)
            {
                if (m_options.Count > 0)
                {
                    canvas.CursorPosition = Origin;
                    canvas.Write(m_options[m_selected], InFocus);
                }
            }
        }

        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            // With no options the dropdown ignores all keys and never opens a popup, so the popup
            // always has at least one row.
            if (m_options.Count == 0)
            {
                return false;
            }

            if (m_popup != null)
            {
                return m_popup.DispatchKeypress(key);
            }
            if (key.Key == ConsoleKey.Enter)
            {
                m_popup = ShowPopup();
                m_context.Manager.QueueRedraw();
                return true;
            }
            return false;
        }

        protected override void OnFocusExit()
        {
            if(m_popup != null) { m_onDropdownClose?.Invoke(); }
        }

        private DropdownPopup ShowPopup()
        {
            // The popup is placed at the dropdown's Offset and added to the root widget rather
            // than to this widget.
            DropdownPopup popup = new DropdownPopup(m_options, m_selected, m_onDropdownClose, m_context, Offset);
            m_context.RootWidget.AddChild(popup);
            return popup;
        }

        private void OnDropdownClose()
        {
            // Read before disposing; on Escape this is the last confirmed index, starting at the
            // current choice.
            int newSelection = m_popup.ChosenIndex;
            // The popup is detached from the root before disposal, then the field is nulled so
            // drawing and key routing return to the dropdown.
            m_context.RootWidget.RemoveChild(m_popup);
            m_popup.Dispose();
            m_popup = null;
            // Assigned through the property so the size update and select callback run only after
            // the popup is gone.
            Selected = newSelection;
            m_context.Manager.QueueRedraw();
        }

        /// <summary>
        /// Lists every option, one per row, highlighting the cursor row. It tracks two indexes: the
        /// row under the cursor, and the confirmed row that only Enter updates.
        /// </summary>
        private class DropdownPopup : Widget
        {
            private const int m_minimumHeight = 1;
            private List<string> m_options;
            private Action m_onClose;
            private int m_selected;
            private int m_confirmed;

            public DropdownPopup(List<string> options, int selected, Action onClose, ToolkitContext ctx, Point origin)
                : base(ctx, new Size(0, 0), origin, false)
            {
                // Both indexes start at the dropdown's current choice, so Escape reports that
                // choice back unchanged.
                m_selected = m_confirmed = selected;
                if (options == null) { throw new ArgumentNullException("options", "options must not be null"); }
                if (onClose == null) { throw new ArgumentNullException("onClose", "onClose must not be null"); }
                m_options = options;
                m_onClose = onClose;
                int width = 0;
                foreach (string s in options)
                {
                    width = Math.Max(s.Length, width);
                }
                // Sized to the longest option wide and one row per option tall.
                WidgetSize = new Size(width, options.Count);
            }

            public int ChosenIndex
            {
                get { return m_confirmed; }
                private set { m_confirmed = value; }
            }

            protected override void OnDraw(ICanvas canvas)
            {
                for (int r = Origin.Y, i = 0; i < m_options.Count; ++r, ++i)
                {
                    string option = m_options[i];
                    bool isOn = m_selected == i;
                    canvas.CursorPosition = new Point(Origin.X, r);
                    // Each option is padded with spaces to the popup width so the highlighted row
                    // spans the whole popup.
                    string paddedOption = option + new String(' ', WidgetSize.Width - option.Length);
                    canvas.Write(paddedOption, isOn);
                }
            }

            protected override bool OnKeypress(ConsoleKeyInfo key)
            {
                switch (key.Key)
                {
                    case ConsoleKey.UpArrow:
                        // Moving up wraps: with 3 options, row 0 becomes -1 and then 2.
                        m_selected -= 1;
                        if (m_selected < 0)
                        {
                            m_selected += m_options.Count;
                        }
                        break;
                    case ConsoleKey.DownArrow:
                        // Moving down wraps by modulo: with 3 options, row 2 becomes 0.
                        m_selected = (m_selected + 1) % m_options.Count;
                        break;
                    case ConsoleKey.Enter:
                        this.ChosenIndex = this.m_selected;
                        m_onClose?.Invoke();
                        return true;
                    case ConsoleKey.Escape:
                        m_onClose?.Invoke();
                        return true;
                    default:
                        return false;
                }
                // Only the arrow keys reach here, so only cursor moves queue a redraw; Enter and
                // Escape rely on the close callback to queue one.
                m_context.Manager.QueueRedraw();
                return true;
            }
        }
    }
}
