using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Models;
using System;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// A widget that presents a table of data, such that each entry has a column name.
    /// Includes scroling.
    ///
    /// Rows look like whitespace separated terms
    /// c1 c2 c3
    /// d1 d2 d3
    /// d4 d5 d6
    ///
    /// Where rows are not in focus, terms are printed in a lower color.
    /// Where rows are in focus, the focused row makes items look like normal white
    /// Other rows look lower colored.
    /// 
    /// Widget's layout:
    ///
    /// c1 c2 c3 ----|
    /// d1 d2 d3     | This region is scrolled
    /// d4 d5 d6 ----|
    /// Shoing items (n) to (m) of (total) |
    /// [PageUp/Down] <- This is a hint for scrolling
    /// </summary>
    public class Table : Widget, IObserver<TableUpdateData>
    {
        /// <summary>
        /// Column names row plus the dashed separator row.
        /// </summary>
        private const int _headerHeight = 2;
        /// <summary>
        /// summary row + hint row
        /// </summary>
        private const int _footerHeight = 2;
        /// <summary>
        /// Each visible column gets at least this many characters. A width of 65 shows 3 columns.
        /// </summary>
        private const int _colWidthMin = 20;

        /// <summary>
        /// header rows + footer rows
        /// </summary>
        private int _minHeight => _headerHeight + _footerHeight;

        private int _scrollRow;
        private int _scrollColumn;
        private int _curSelection;
        private bool _hasCurSelection;
        private IDisposable _modelSubscription;
        private bool _isInteractable;

        protected ITableModel m_model;

        public Table(ToolkitContext ctx, Size size, Point origin, ITableModel model, bool selectable = false) : base(ctx, size, origin, true)
        {
            size.ValidateNonNegative();
            if (this.WidgetSize.Height < this._minHeight)
            {
                throw new ArgumentOutOfRangeException(nameof(size), $"{nameof(size)} height must be at least {this._minHeight}");
            }

            this.m_model = model;
            this._isInteractable = selectable;
            // The table keeps this handle so that Dispose can unsubscribe from the model.
            _modelSubscription = this.m_model.Subscribe(this);
        }

        void IObserver<TableUpdateData>.OnCompleted()
        {
        }

        void IObserver<TableUpdateData>.OnError(Exception error)
        {
        }

        void IObserver<TableUpdateData>.OnNext(TableUpdateData newData)
        {
            // Model updates may arrive on another thread. The work is pushed onto the event queue
            // so that the view state only changes on the UI thread.
            m_context.EQueue.EnqueueEvent(new Event(ProcessModelUpdate));
        }

        /// <summary>
        /// some drawing operations have been split into other functions to make OnDraw more readable
        /// </summary>
        protected void DrawRow(ICanvas canvas, int rowNum)
        {
            bool inFocus = false;
            // The highlight shows only when this row is the selection and the table itself has
            // focus.
            if (_hasCurSelection && rowNum == _curSelection)
            {
                inFocus = InFocus;
            }

            var numCols = _NumColsVisible();
            if (numCols == 0)
            {
                return;
            }
            var widthPerCol = WidgetSize.Width / numCols;

            for (int i = 0; i < numCols; ++i)
            {
                var dataCol = i + _scrollColumn;
                var rowOffset = rowNum - _scrollRow;
                var entry = this.m_model.GetData(rowNum, dataCol);
                var xOffset = Origin.X + widthPerCol * i;
                var yOffset = Origin.Y + _headerHeight + rowOffset;
                canvas.CursorPosition = new(xOffset, yOffset);

                // At least one trailing column is left blank as a separator. With 20 characters
                // per column, an entry is cut to 19 characters and padded to 20.
                var entryNumChars = Math.Min(widthPerCol - 1, entry.Length);
                var padChars = widthPerCol - entryNumChars;
                var pad = new string(' ', padChars);
                var printText = entry.Substring(0, entryNumChars) + pad;

                canvas.Write(printText, inFocus);
            }
        }

        /// <summary>
        /// When keypresses arrive, we must handle them and possibly force a redraw if some selection/focus changed.
        /// 
        /// Up and down arrows switch between selecting the rows
        /// Left and right arrows scroll the columns
        /// PgUp and PgDown scroll the rows
        /// Enter selects the current row, Escape clears the selection
        /// </summary>
        protected override bool OnKeypress(ConsoleKeyInfo key)
        {
            bool needsRedraw = true;
            switch (key.Key)
            {
                case ConsoleKey.Enter:
                    if (_isInteractable == false || _hasCurSelection == false)
                    {
                        return false;
                    }
                    OnSelect(_curSelection);
                    break;
                case ConsoleKey.PageUp:
                    _ScrollPage(-1);
                    break;
                case ConsoleKey.PageDown:
                    _ScrollPage(1);
                    break;
                case ConsoleKey.UpArrow:
                    if (_isInteractable == false)
                    {
                        return false;
                    }
                    // The first arrow press only turns the selection on, at the stored row.
                    needsRedraw = _MoveInFocus(-1);
                    break;
                case ConsoleKey.DownArrow:
                    if (_isInteractable == false)
                    {
                        return false;
                    }
                    needsRedraw = _MoveInFocus(1);
                    break;
                case ConsoleKey.LeftArrow:
                    _ScrollHorizontal(-1);
                    break;
                case ConsoleKey.RightArrow:
                    _ScrollHorizontal(1);
                    break;
                case ConsoleKey.Escape:
                    if (_isInteractable == false)
                    {
                        return false;
                    }
                    // The selected index is kept, so a later arrow press brings the selection back
                    // at the same row.
                    _hasCurSelection = false;
                    break;
                default:
                    return false;
            }

            if (needsRedraw)
            {
                m_context.Manager.QueueRedraw();
            }
            return true;
        }

        /// <summary>
        /// draw the entire table in terms of our own layout.
        /// There are many sub-draw operations in here.
        /// </summary>
        protected override void OnDraw(ICanvas canvas)
        {
            var numColsVis = _NumColsVisible();
            if (numColsVis == 0)
            {
                return;
            }

            var size = WidgetSize;
            var widthPerCol = size.Width / numColsVis;

            // first draw the header

            for (int i = 0; i < numColsVis; ++i)
            {
                var colName = this.m_model.GetColumnName(i + this._scrollColumn);
                var colNameNumChars = Math.Min(widthPerCol - 1, colName.Length);
                var xOffset = Origin.X + widthPerCol * i;
                canvas.CursorPosition = new(xOffset, Origin.Y);
                canvas.Write(colName.Substring(0, colNameNumChars), false);
            }
            canvas.CursorPosition = new Point(Origin.X, Origin.Y + 1);
            canvas.Write(new String('-', WidgetSize.Width), false);

            // now draw the data

            var rowVisEnd = _LastRowVis();
            // Only rows in the scroll window are drawn. rowVisEnd is exclusive.
            for (int rowNum = this._scrollRow; rowNum < rowVisEnd; ++rowNum)
            {
                this.DrawRow(canvas, rowNum);
            }

            // Finally, draw footers

            var summary = $"Showing items {_scrollRow+1} to {rowVisEnd} of {this.m_model.GetNumRows()}.";
            var input_hint = $"[PageUp/Down]";
            var yFooterOffset = Origin.Y + WidgetSize.Height - _footerHeight;

            // Summary Row
            canvas.CursorPosition = new(Origin.X, yFooterOffset);
            canvas.WriteWrapped(summary, size.Width);

            // Hint Row
            canvas.Write(input_hint, InFocus);
        }

        /// <summary>
        /// Resize is mostly just bookkeeping.
        /// We need to maintain _minHeight, and possibly change the number of rows that can be displayed.
        /// </summary>
        protected override void OnResize(Size newSize)
        {
            // Height is never below header plus footer, so the data area is never negative.
            this.WidgetSize = new(newSize.Width, Math.Max(this._minHeight, newSize.Height));
            this._UpdateView(); // Number of visible data rows may have changed. Have to do this.
        }

        /// <summary>
        /// Upon selection, this widget will do nothing.
        /// But the expectation is that subclasses can override this.
        /// This function triggers_ exactly once in response to an Enter key only when a selection is actually made.
        /// <param name="rowIndex">
        /// The row, relative to the original data model (not relative to scrolling), that was selected.
        /// </param>
        /// </summary>
        protected virtual void OnSelect(int rowIndex)
        {
        }

        /// <summary>
        /// needed to trigger how widget cleans up its stream connection with TableModel
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Ends the model subscription so the model stops calling OnNext on a disposed
                    // widget.
                    _modelSubscription?.Dispose();
                }
                this.m_disposed = true;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Western locales read left-to-right and top-to-bottom.
        /// The final entry on the bottom right indicates where where the entire view ends down and to the right.
        /// </summary>
        private int _LastRowVis()
        {
            // Exclusive end row. Visible rows are the height minus 4. With height 10, scroll row 3
            // and 100 rows, the result is 9.
            return Math.Min(_scrollRow + (WidgetSize.Height - _minHeight), m_model.GetNumRows());
        }

        private int _NumColsVisible()
        {
            return Math.Min(m_model.GetNumColumns(), WidgetSize.Width / _colWidthMin);
        }

        /// <summary>
        /// The first move only selects the current row; later moves shift the selection and scroll it into view.
        /// returns: false if the table is not interactable, otherwise true.
        /// </summary>
        private bool _MoveInFocus(int rowOffset)
        {
            if (this._isInteractable == false)
            {
                return false;
            }

            if (this._hasCurSelection == false)
            {
                // The stored row may have left the model or the view meanwhile, so it comes back
                // clamped into the view, and only where there is a row.
                this._hasCurSelection = this.m_model.GetNumRows() > 0;
                this._UpdateView();
                return true;
            }

            var newCurSel = this._curSelection + rowOffset;
            if (newCurSel >= 0 && newCurSel < this.m_model.GetNumRows())
            {
                this._curSelection = newCurSel;
                if (newCurSel < this._scrollRow)
                    this._scrollRow = newCurSel;
                else if (newCurSel >= this._LastRowVis())
                {
                    // Scrolls so that the new selection sits on the last visible row. With 6
                    // visible rows and a selection of 12, the scroll row becomes 7.
                    this._scrollRow = newCurSel - (this.WidgetSize.Height - this._minHeight) + 1;
                }
            }

            return true;
        }

        private void _ScrollPage(int pageOffset)
        {
            this._scrollRow += pageOffset * (this.WidgetSize.Height - this._minHeight);
            this._UpdateView();
        }

        private void _ScrollHorizontal(int colOffset)
        {
            this._scrollColumn += colOffset;
            this._UpdateView();
        }

        /// <summary>
        /// Clamps the scroll position and the current selection so that they stay within the model
        /// and the area that can be displayed.
        /// </summary>
        private void _UpdateView()
        {
            // The Min runs before the Max, so when the model has fewer columns than fit, the
            // column offset ends up at 0, never negative.
            this._scrollColumn = Math.Min(this._scrollColumn, this.m_model.GetNumColumns() - this._NumColsVisible());
            this._scrollColumn = Math.Max(0, this._scrollColumn);
            // When every row fits, the view is pinned to the top.
            if (this.WidgetSize.Height - this._minHeight >= this.m_model.GetNumRows())
            {
                this._scrollRow = 0;
            }
            else
            {
                var maxVisibleRows = this.WidgetSize.Height - this._minHeight;
                this._scrollRow = Math.Min(this._scrollRow, this.m_model.GetNumRows() - maxVisibleRows);
                this._scrollRow = Math.Max(0, this._scrollRow);
            }
            if (this._isInteractable && this._hasCurSelection)
            {
                // we call this at the end since the rows might have shifted above the _curSelection value
                this._curSelection = Math.Min(this._curSelection, this._LastRowVis() - 1);
                // The selection is kept at or below the first visible row after scrolling.
                this._curSelection = Math.Max(this._curSelection, this._scrollRow);
            }
        }

        /// <summary>
        /// This handles any post-mutation of the TableModel that needed to happen.
        /// Designed to run on the UI thread.
        /// Can cause redraw.
        /// </summary>
        private void ProcessModelUpdate()
        {
            this._UpdateView();
            m_context.Manager.QueueRedraw();
        }
    }
}
