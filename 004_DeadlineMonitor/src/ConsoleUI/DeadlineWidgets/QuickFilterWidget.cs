/*
 * Offers one toggle button per option after a "title:" label in a flow layout, and builds a table
 * filter from whichever toggles are on. Options are kept in a sorted dictionary keyed by their
 * text, so a repeated option makes the constructor's Add throw. Toggle state is read only when the
 * filter or AnySelected is requested; the buttons' own actions do nothing.
 */
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Layout;
using System.Collections.Generic;
using DeadlineMonitor.ConsoleUI.Misc;
using System;

namespace DeadlineMonitor.ConsoleUI.DeadlineWidgets
{
    public class QuickFilterWidget : Widget
    {
        private Func<object, string> m_colAccessor;
        private SortedDictionary<string, ToggleButton> m_buttonMap;
        private Widget m_root;

        public QuickFilterWidget(string title, List<string> options, ToolkitContext ctx, Point origin, Func<object, string> colAccessor)
            : base(ctx, new Size(0, 0), origin, false)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options", "options must not be null");
            }
            m_colAccessor = colAccessor;
            m_buttonMap = new SortedDictionary<string, ToggleButton>();
            // The layout is created with this widget's current size, which is still 0x0 at this
            // point.
            m_root = new FlowLayout(m_context, WidgetSize, new Point(0, 0));
            Label label = new Label(title + ":", ctx, new Point(0, 0));
            m_root.AddChild(label);
            foreach (string option in options)
            {
                ToggleButton newButton = new ToggleButton(option, () => { }, m_context, new Point(0, 0), false);
                m_buttonMap.Add(option, newButton);
                m_root.AddChild(newButton);
            }
            AddChild(m_root);
        }

        /// <summary>
        /// Height comes from the flow layout, so it grows as the toggles wrap onto more rows at
        /// narrower widths.
        /// </summary>
        public override int GetRecommendedHeight(int width)
        {
            return m_root.GetRecommendedHeight(width);
        }

        public ITableFilter Filter
        {
            get
            {
                // A fresh filter is built on each read, allowing only the options whose toggles
                // are on; with none on, the set is empty.
                HashSet<string> allowed = new HashSet<string>();
                foreach (KeyValuePair<string, ToggleButton> kv in m_buttonMap)
                {
                    string option = kv.Key;
                    ToggleButton button = kv.Value;
                    if (button.IsOn)
                    {
                        allowed.Add(option);
                    }
                }
                return new QuickTableFilter(m_colAccessor, allowed);
            }
        }

        public bool AnySelected()
        {
            foreach (ToggleButton button in m_buttonMap.Values)
            {
                if (button.IsOn)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
