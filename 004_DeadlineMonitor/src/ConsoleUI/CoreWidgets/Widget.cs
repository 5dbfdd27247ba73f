using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using System;
using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A node of the widget tree: a size, an origin in its parent's space and its children in order.
    /// Keys go to the child on the focus path first and then to the widget itself, so keys that a
    /// widget leaves pass up the tree. Drawing goes to the widget first and then to its children, so
    /// later children paint over earlier ones. An invisible widget is not drawn, takes no keys and
    /// is skipped by focus moves.
    /// </summary>
    public abstract class Widget : IDisposable
    {
        private readonly bool m_focusable;
        private bool m_childrenDisposed;

        protected ToolkitContext m_context;
        protected bool m_disposed;
        protected List<Widget> m_children = new List<Widget>();

        /// <summary>
        /// Index in m_children of the child on the focus path; -1 when the path ends here.
        /// </summary>
        protected int m_focusedIndex = -1;

        protected Widget(ToolkitContext ctx, Size size, Point origin, bool focusable)
        {
            m_context = ctx;
            WidgetSize = size;
            Origin = origin;
            m_focusable = focusable;
        }

        public Size WidgetSize { get; protected set; }

        /// <summary>
        /// Position in the parent's coordinate space.
        /// </summary>
        public Point Origin { get; set; }

        /// <summary>
        /// Position on the screen: the origins of the ancestors added to this one.
        /// </summary>
        public Point Offset
        {
            get { return Parent == null ? Origin : new Point(Parent.Offset.X + Origin.X, Parent.Offset.Y + Origin.Y); }
        }

        public bool Visible { get; set; } = true;

        public Widget Parent { get; private set; }

        /// <summary>
        /// True when this focusable widget ends the focus path that starts at the root.
        /// </summary>
        public bool InFocus
        {
            get
            {
                if (!m_focusable || FocusedChild != null)
                {
                    return false;
                }
                for (Widget widget = this; widget.Parent != null; widget = widget.Parent)
                {
                    if (widget.Parent.FocusedChild != widget)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private Widget FocusedChild
        {
            get
            {
                bool onPath = m_focusedIndex >= 0 && m_focusedIndex < m_children.Count && m_children[m_focusedIndex].Visible;
                return onPath ? m_children[m_focusedIndex] : null;
            }
        }

        public void AddChild(Widget child)
        {
            child.Parent = this;
            m_children.Add(child);
        }

        /// <summary>
        /// When the removed child was on the focus path, the path ends here afterwards.
        /// </summary>
        public void RemoveChild(Widget child)
        {
            int index = m_children.IndexOf(child);
            if (index < 0)
            {
                return;
            }
            m_children.RemoveAt(index);
            child.Parent = null;
            if (index == m_focusedIndex)
            {
                m_focusedIndex = -1;
            }
            else if (index < m_focusedIndex)
            {
                m_focusedIndex--;
            }
        }

        public virtual int GetRecommendedHeight(int width)
        {
            return WidgetSize.Height;
        }

        public bool DispatchKeypress(ConsoleKeyInfo key)
        {
            Widget child = FocusedChild;
            if (child != null && child.DispatchKeypress(key))
            {
                return true;
            }
            return OnKeypress(key);
        }

        public void DispatchResize(Size newSize)
        {
            OnResize(newSize);
        }

        public void BroadcastDraw(ICanvas canvas)
        {
            if (!Visible)
            {
                return;
            }
            // The sub-canvas is made after OnDraw, which may swap the canvas's buffer (RootPane
            // clears it).
            OnDraw(canvas);
            ICanvas subCanvas = canvas.MakeSubCanvas(Origin);
            foreach (Widget child in m_children)
            {
                child.BroadcastDraw(subCanvas);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void OnDraw(ICanvas canvas)
        {
        }

        protected virtual bool OnKeypress(ConsoleKeyInfo key)
        {
            return false;
        }

        /// <summary>
        /// Takes the new size and gives it to every child.
        /// </summary>
        protected virtual void OnResize(Size newSize)
        {
            WidgetSize = newSize;
            foreach (Widget child in m_children)
            {
                child.DispatchResize(newSize);
            }
        }

        protected virtual void OnFocusExit()
        {
        }

        /// <summary>
        /// Moves the focus to the next focusable visible widget of this subtree in depth-first
        /// order. At the end of the chain the focus is cleared and false returned, so a second call
        /// starts again at the first widget.
        /// </summary>
        protected bool NextFocusable()
        {
            return MoveFocus(1);
        }

        protected bool PrevFocusable()
        {
            return MoveFocus(-1);
        }

        /// <summary>
        /// Children are disposed here even when a subclass set m_disposed first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !m_childrenDisposed)
            {
                m_childrenDisposed = true;
                foreach (Widget child in m_children)
                {
                    child.Dispose();
                }
            }
            m_disposed = true;
        }

        private bool MoveFocus(int step)
        {
            List<Widget> order = new List<Widget>();
            CollectVisible(order);
            Widget current = this;
            while (current.FocusedChild != null)
            {
                current = current.FocusedChild;
            }

            int start = current != this ? order.IndexOf(current) : step > 0 ? 0 : order.Count;
            for (int i = start + step; i >= 0 && i < order.Count; i += step)
            {
                if (order[i].m_focusable)
                {
                    SetFocus(current, order[i]);
                    return true;
                }
            }
            SetFocus(current, this);
            return false;
        }

        private void CollectVisible(List<Widget> order)
        {
            if (Visible)
            {
                order.Add(this);
                foreach (Widget child in m_children)
                {
                    child.CollectVisible(order);
                }
            }
        }

        private void SetFocus(Widget previous, Widget target)
        {
            if (previous != target)
            {
                previous.OnFocusExit();
            }
            target.m_focusedIndex = -1;
            for (Widget widget = target; widget != this && widget.Parent != null; widget = widget.Parent)
            {
                widget.Parent.m_focusedIndex = widget.Parent.m_children.IndexOf(widget);
            }
        }
    }
}
