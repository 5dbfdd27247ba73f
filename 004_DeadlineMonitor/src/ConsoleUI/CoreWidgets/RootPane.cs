/*
 * Clears the whole canvas when drawn and turns Tab, Shift+Tab, Q and R into manager requests for
 * focus movement, quitting, and a layout reset with a forced redraw. Handled keys return true and
 * all others return false.
 */
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that is always at the base of the widget tree.
    /// Provides special handling for global keypresses, such as Tab and Shift+Tab for naviagtion.
    /// </summary>
    public class RootPane : Widget
    {
        public RootPane(ToolkitContext ctx)
            : base(ctx, new Size(0, 0), new Point(0, 0), false)
        {
        }

        protected override void OnDraw(ICanvas canvas)
        {
            canvas.Clear();
        }

        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            switch (key.Key)
            {
                case ConsoleKey.Tab:
                    // Only the Shift bit is tested, so Tab with other modifiers held still moves
                    // forward unless Shift is among them.
                    if ((key.Modifiers & ConsoleModifiers.Shift) != 0)
                    {
                        // If the first attempt returns false, one more is made and its result is
                        // not checked; a redraw is queued either way.
                        if (!PrevFocusable())
                        {
                            PrevFocusable();
                        }
                    }
                    else
                    {
                        if (!NextFocusable())
                        {
                            NextFocusable();
                        }
                    }
                    this.m_context.Manager.QueueRedraw();
                    return true;
                case ConsoleKey.Q:
                    m_context.Manager.QueueQuit();
                    return true;
                case ConsoleKey.R:
                    // R asks for a layout reset and then a forced redraw, not just the ordinary
                    // redraw queued for Tab.
                    m_context.Manager.QueueResetLayout();
                    m_context.Manager.QueueForceRedraw();
                    return true;
                default:
                    break;
            }
            return false;
        }
    }
}
