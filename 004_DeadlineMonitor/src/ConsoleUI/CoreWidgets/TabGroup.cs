using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that only displays one of its children at a time.
    /// Renders a header above its children so that the user can tell what the active tab is.
    /// Pressing N or P while this widget is focused will cycle through the available children.
    ///
    /// All tabs have names. The active tab is highlighted. Inactive tabs are shown.
    /// | T1 | T2 | T3
    /// </summary>
    public class TabGroup : Widget
    {
        /// <summary>
        /// Walks up from the widget itself through its parents and returns the first TabGroup it
        /// meets. Returns null when there is none.
        /// </summary>
        public static TabGroup? GetNearestTabGroup(Widget? widget)
        {
            while (widget != null)
            {
                if (widget is TabGroup parentTabGroup)
                {
                    return parentTabGroup;
                }
                widget = widget.Parent;
            }
            return null;
        }

        private const int _headerHeight = 1;
        private int _currentTabIndex;
        private List<string> _tabNames;
        private bool _hasTempTab;

        private void _SwitchToTab(int tabIndex)
        {
            if (tabIndex >= 0 && tabIndex < m_children.Count())
            {
                // This guard only skips hiding when the stored index equals the child count.
                if (_currentTabIndex != m_children.Count())
                {
                    this.m_children[_currentTabIndex].Visible = false;
                }

                m_children[tabIndex].Visible = true;
                _currentTabIndex = tabIndex;
                // Keeps keyboard focus on the tab that is now shown.
                m_focusedIndex = tabIndex;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(tabIndex), $"no tab with index {tabIndex} exists");
            }
        }

        private void _RemoveTempTab()
        {
            if (_hasTempTab == false)
            {
                return;
            }

            // The temp tab is always the last child and the last name, because AddTempTab appends
            // to both lists.
            var tempTab = m_children.Last();
            base.RemoveChild(tempTab);
            tempTab.Dispose();
            _tabNames.RemoveAt(_tabNames.Count() - 1);

            _hasTempTab = false;
            m_context.Manager.QueueResetLayout();
            m_context.Manager.QueueRedraw();
        }
        /// <summary>
        /// tabs and tabNames must both be non-empty and of equal length, since names are matched to
        /// tabs by index. The tabNames list is kept, not copied.
        /// </summary>
        public TabGroup(List<Widget> tabs, List<string> tabNames, ToolkitContext ctx, Size size, Point origin) : base(ctx, size, origin, true)
        {
            if (tabs == null)
            {
                throw new ArgumentNullException(nameof(tabs), $"tabs must not be null");
            }
            else if (tabs.Count == 0)
            {
                throw new ArgumentException("tabs must contain at least one item", nameof(tabs));
            }

            if (tabNames == null)
            {
                throw new ArgumentNullException(nameof(tabNames), "tabNames must not be null");
            }
            else if (tabNames.Count() == 0)
            {
                throw new ArgumentException("tabNames must contain at least one item", nameof(tabNames));
            }

            if (tabNames.Count() != tabs.Count())
            {
                throw new ArgumentException($"Must have same number of elements in {nameof(tabs)} ({tabs.Count()}) and {nameof(tabNames)} ({tabNames.Count()})");
            }

            _tabNames = tabNames;
            foreach (var tab in tabs)
            {
                tab.Visible = false;
                AddChild(tab);
            }

            // _currentTabIndex is still 0 at this point, so the first tab is shown.
            _SwitchToTab(_currentTabIndex);
        }

        /// <summary>
        /// Add extra tab to this TabGroup
        /// newTab: tab that is being added. Must not be null.
        /// name: name of the tab that is being added. Must not be null
        /// </summary>
        public void AddTempTab(Widget newTab, String name)
        {
            // Runs later on the event queue so that the child list and names change on the UI
            // thread. The new tab becomes the active tab.
            this.m_context.EQueue.EnqueueEvent(new Event(() =>
            {
                // An earlier temp tab gives way to the new one.
                this._RemoveTempTab();
                this._hasTempTab = true;

                this._tabNames.Add(name);
                this.AddChild(newTab);
                this._SwitchToTab(this.m_children.Count() - 1);

                m_context.Manager.QueueResetLayout();
                m_context.Manager.QueueRedraw();
            }));
        }

        /// <summary>
        /// Triggers action to remove tempTab in UI Thread
        /// May do nothing if there is no temp tab.
        /// </summary>
        public void RemoveTempTab()
        {
            m_context.EQueue.EnqueueEvent(new Event(_RemoveTempTab));
        }

        /// <summary>
        /// Switches between tabs using the N and P keys; Escape closes the temp tab and returns to the first tab
        /// </summary>
        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            switch (key.Key)
            {
                case ConsoleKey.N:
                    // The index is computed before the temp tab is removed, against the current
                    // child count. With 3 tabs plus a temp tab at index 3, the result is (3+1)%4 =
                    // 0.
                    int nextTabIndex = (_currentTabIndex + 1) % m_children.Count;
                    if (_hasTempTab)
                    {
                        RemoveTempTab();
                    }

                    // Queued after the removal event so the switch happens once the temp tab is
                    // gone.
                    m_context.EQueue.EnqueueEvent(new Event(() =>
                    {
                        _SwitchToTab(nextTabIndex);
                        this.m_context.Manager.QueueRedraw();
                    }));
                    return true;
                case ConsoleKey.P:
                    // C# % keeps the sign, so -1 % 3 = -1. The code then adds the count, giving 2.
                    int prevTabIndex = (_currentTabIndex - 1) % m_children.Count;
                    if (_hasTempTab)
                    {
                        RemoveTempTab();
                    }
                    if (prevTabIndex < 0)
                    {
                        prevTabIndex += m_children.Count;
                    }

                    m_context.EQueue.EnqueueEvent(new Event(() =>
                    {
                        _SwitchToTab(prevTabIndex);
                        this.m_context.Manager.QueueRedraw();
                    }));
                    return true;
                case ConsoleKey.Escape:
                    if (_hasTempTab)
                    {
                        RemoveTempTab();
                    }
                    else
                    {
                        // With no temp tab, Escape is not consumed, so a parent widget can handle
                        // it.
                        return false;
                    }

                    m_context.EQueue.EnqueueEvent(new Event(() =>
                    {
                        _SwitchToTab(0);
                        this.m_context.Manager.QueueRedraw();
                    }));
                    return true;
                default:
                    return false;
            }
        }

        protected override void OnDraw(ICanvas canvas)
        {
            var headerOffset = 0;
            for (int i = 0; i < _tabNames.Count(); ++i)
            {
                var headerText = $" {_tabNames[i]} ";
                // Only the active tab's name is written with the highlight flag off.
                var inactive = (_currentTabIndex == i) == false;
                canvas.CursorPosition = new Point(Origin.X + headerOffset, Origin.Y);
                canvas.Write(headerText, inactive);
                headerOffset += headerText.Length;
            }

            // Pads the rest of the header line. Width 20 with 12 header characters gives 8 spaces;
            // a narrower group gets none.
            var filler = new String(' ', Math.Max(0, WidgetSize.Width - headerOffset));
            canvas.CursorPosition = new Point(Origin.X + headerOffset, Origin.Y);
            canvas.Write(filler, true);
        }

        protected override void OnResize(Size newSize)
        {
            WidgetSize = newSize;
            // Children sit under the one-row header. The height is clamped to 0 so that a very
            // small group never gives a negative size.
            var newChildSize = new Size(newSize.Width, Math.Max(newSize.Height - _headerHeight, 0));
            var newChildOrigin = new Point(0, _headerHeight);
            foreach (var child in m_children)
            {
                child.Origin = newChildOrigin;
                child.DispatchResize(newChildSize);
            }
        }
    }
}
