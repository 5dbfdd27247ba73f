/*
 * Drives the console UI from a single polling loop. Public Queue* methods never act directly; they
 * wrap work in events on a shared time-ordered queue, and the loop in Run checks for a resize,
 * reads pending keys, and runs at most one ready event per pass. Drawing is double-buffered:
 * widgets draw into a back buffer, the front buffer paints that onto the output canvas, and the
 * back buffer is then cleared. Layout resets resize both buffers and the canvas before the widget
 * tree.
 */
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Canvas;
using System;
using System.Threading;

namespace DeadlineMonitor.ConsoleUI.Core
{
    public class ToolkitManager : IToolkitManager, IDisposable
    {
        private bool m_disposed = false;
        private RootPane m_root;
        private Size m_size;
        private int m_refreshTime = 1;
        private ConsoleBufferCanvas m_backBuffer;
        private ConsoleBufferCanvas m_frontBuffer;
        private ICanvas m_canvas;
        private IEventQueue m_eventQueue = new EventQueue();
        private bool m_shouldQuit = false;

        /// <summary>
        /// A new context object is built on every read, taking whatever root and queue the manager
        /// holds at that moment.
        /// </summary>
        public ToolkitContext Context
        {
            get
            {
                return new ToolkitContext
                {
                    Manager = this,
                    RootWidget = m_root,
                    EQueue = m_eventQueue
                };
            }
        }

        public ToolkitManager(ICanvas outputCanvas)
        {
            m_canvas = outputCanvas;
            m_root = new RootPane(Context);
            m_size = new Size(Console.WindowWidth, Console.WindowHeight);
            m_backBuffer = new ConsoleBufferCanvas(m_size);
            m_frontBuffer = new ConsoleBufferCanvas(m_size);
        }

        public void Run(Widget root)
        {
            m_root.AddChild(root);
            // All three events are due now, and the queue puts equal times after those already
            // queued, so they run in this order: a Tab key for initial focus, then layout, then
            // the first draw.
            var initialKey = new ConsoleKeyInfo('T', ConsoleKey.Tab, false, false, false);
            QueueKeypress(initialKey);
            QueueResetLayout();
            QueueRedraw();

            while (!m_shouldQuit)
            {
                DispatchQueuedEvents();
                // Sleeps 1 ms between passes, so idle polling is paced by this interval.
                Thread.Sleep(m_refreshTime);
            }
            // Reached only after the quit handler has set the flag; the screen is cleared and the
            // cursor hidden by layout resets is shown again.
            Console.Clear();
            Console.CursorVisible = true;
            Console.WriteLine("\nExiting headless Deadline Monitor");
        }

        public void QueueQuit()
        {
            m_eventQueue.EnqueueEvent(new Event(() => QueueQuitHandler()));
        }

        public void QueueRedraw()
        {
            // Typed Redraw so the queue can drop it when the last queued event is already a
            // redraw, collapsing bursts of redraw requests.
            m_eventQueue.EnqueueEvent(new Event(() => QueueRedrawHandler(), DateTimeOffset.Now, EventType.Redraw));
        }

        public void QueueForceRedraw()
        {
            m_eventQueue.EnqueueEvent(new Event(() => QueueForceRedrawHandler()));
        }

        public void QueueKeypress(ConsoleKeyInfo key)
        {
            m_eventQueue.EnqueueEvent(new Event(() => m_root.DispatchKeypress(key)));
        }

        public void QueueResetLayout()
        {
            m_eventQueue.EnqueueEvent(new Event(() => QueueResetLayoutHandler()));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Guarded by the flag, so a second Dispose does nothing; the root pane is released only on
        /// the explicit disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_root.Dispose();
                }

                m_disposed = true;
            }
        }

        private void CheckResize()
        {
            int currentWidth = Console.WindowWidth;
            int currentHeight = Console.WindowHeight;
            Size nextSize = new Size(currentWidth, currentHeight);
            // For example, a window changing from 80x24 to 100x24 stores the new size and queues a
            // relayout and a redraw; an unchanged size queues nothing.
            if (m_size.Width != nextSize.Width || m_size.Height != nextSize.Height)
            {
                m_size = nextSize;
                QueueResetLayout();
                QueueRedraw();
            }
        }

        private void DispatchQueuedEvents()
        {
            CheckResize();
            // With stdin redirected there is no keyboard, and KeyAvailable would throw.
            if (!Console.IsInputRedirected && Console.KeyAvailable)
            {
                // A waiting key is read without echo and queued, and the pass ends without running
                // an event, so typed keys are enqueued before queued work runs.
                ConsoleKeyInfo key = Console.ReadKey(true);
                QueueKeypress(key);
                return;
            }
            // Only the head of the queue is checked; if it is not yet due, nothing runs this pass.
            m_eventQueue.DequeueReadyEvent(DateTimeOffset.Now)?.Handler.Invoke();
        }

        private void QueueQuitHandler()
        {
            m_shouldQuit = true;
        }

        // render the widgets into the back buffer and then draw the back buffer to the screen
        private void QueueRedrawHandler()
        {
            m_root.BroadcastDraw(m_backBuffer);
            m_frontBuffer.PaintBuffer(m_backBuffer, m_canvas);
            // Clearing afterwards gives the next frame a blank back buffer to draw into.
            m_backBuffer.Clear();
        }

        private void QueueForceRedrawHandler()
        {
            // Clearing the front buffer and the canvas first means the paint starts from empty
            // screen state rather than the previous frame.
            m_frontBuffer.Clear();
            m_canvas.Clear();
            m_root.BroadcastDraw(m_backBuffer);
            m_frontBuffer.PaintBuffer(m_backBuffer, m_canvas);
            m_backBuffer.Clear();
        }

        private void QueueResetLayoutHandler()
        {
            m_backBuffer.Resize(m_size);
            m_frontBuffer.Resize(m_size);
            m_canvas.Resize(m_size);
            m_root.DispatchResize(m_size);
            // The cursor is hidden again after each relayout.
            Console.CursorVisible = false;
        }
    }
}
