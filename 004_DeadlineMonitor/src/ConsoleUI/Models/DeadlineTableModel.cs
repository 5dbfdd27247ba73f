using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;
using System.Collections.Generic;
using System;
using System.Linq;
using DeadlineMonitor.ConsoleUI.Core;

namespace DeadlineMonitor.ConsoleUI.Models
{
    /// <summary>
    /// Base for tables that keep every record in m_tableData keyed by string and show a filtered,
    /// sorted copy. Subclasses must set Columns before any filter, sort or row access, since those
    /// index into it.
    /// </summary>
    public abstract class DeadlineTableModel : ITableModel, IObservable<TableUpdateData>, IDisposable
    {
        #region Protected Variables

        /// <summary>
        /// Whether this object has been disposed
        /// </summary>
        protected bool m_disposed = false;

        /// <summary>
        /// The ToolkitContext
        /// </summary>
        protected ToolkitContext m_context;

        #endregion

        #region Public Properties
        
        /// <summary>
        /// The columns to be displayed in the table
        /// </summary>
        public ColumnInfo[] Columns { get; protected set; }

        /// <summary>
        /// How to filter rows in the table
        /// </summary>
        public ITableFilter FilterExpression
        {
            get
            {
                return m_filterExpression;
            }
            // Filtering rebuilds the displayed list from m_tableData, so sorting must come after
            // it or the new list would keep key order.
            set
            {
                m_filterExpression = value;
                // We need to re-filter since the filter expression has changed
                FilterDisplayedRows();
                // Re-sort after filtering
                SortDisplayedRows();
                BroadcastChange();
            }
        }

        /// <summary>
        /// Which column to sort by
        /// </summary>
        public int SortColumn
        {
            get
            {
                return m_currentSortColumn;
            }
            // The column is checked before it is stored, so an out-of-range value throws and
            // leaves the current sort column unchanged.
            set
            {
                CheckColumn(value);
                m_currentSortColumn = value;
                SortDisplayedRows();
                BroadcastChange();
            }
        }

        #endregion
        
        #region Constructors
        /// <summary>
        /// The table's observers
        /// </summary>
        protected List<IObserver<TableUpdateData>> m_observers = new List<IObserver<TableUpdateData>>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the header text of a column
        /// </summary>
        /// <param name="column">The column in question</param>
        public string GetColumnName(int column)
        {
            CheckColumn(column);
            return Columns[column].Name;
        }

        /// <summary>
        /// Gets all the distinct values that appear in a column, sorted
        /// </summary>
        /// <param name="column">The column in question</param>
        public List<string> GetUniqueColumnStrings(int column)
        {
            CheckColumn(column);

            // Reads every stored record, not just the displayed rows, so values hidden by the
            // current filter are still listed.
            Func<object, string> accessor = Columns[column].Accessor;
            HashSet<string> uniqueValues = new HashSet<string>();
            foreach (object obj in m_tableData.Values)
            {
                // Duplicate strings collapse here, so each distinct value appears once.
                uniqueValues.Add(accessor(obj));
            }

            List< string > results = uniqueValues.ToList();
            // Uses the default string comparer, so numbers sort as text: "10" comes before "9".
            results.Sort();

            return results;
        }

        #endregion

        #region ITableModel interface

        /// <summary>
        /// Column count
        /// </summary>
        public int GetNumColumns() => Columns.Length;

        /// <summary>
        /// Row count
        /// </summary>
        public int GetNumRows() => m_displayedTableData.Count();

        /// <summary>
        /// Returns the text to display in the cell at (row, column)
        /// </summary>
        public string GetData(int row, int column)
        {
            CheckRow(row);
            CheckColumn(column);

            // Row indexes refer to the filtered and sorted list, not to the key order of
            // m_tableData.
            var data = m_displayedTableData[row];
            return Columns[column].Accessor(data).ToString();
        }

        #endregion
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Does nothing here; subclasses release their own resources by overriding this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Returns the object shown at the given row
        /// </summary>
        /// <param name="row">Index of a displayed row</param>
        public object GetRow(int row)
        {
            CheckRow(row);
            return m_displayedTableData[row];
        }
        #region IObservable

        /// <summary>
        /// Each observer may subscribe only once, so disposing its subscription removes it
        /// completely.
        /// </summary>
        public IDisposable Subscribe(IObserver<TableUpdateData> observer)
        {
            // Check that observer is valid
            if (observer == null)
                throw new ArgumentNullException(nameof(observer), "observer must not be null");
            // Check that observer is not already registered
            if (m_observers.Contains(observer))
                throw new ArgumentException("Cannot add an observer more than once", nameof(observer));

            // Register the observer
            m_observers.Add(observer);

            return new Subscription(m_observers, observer);
        }

        protected void BroadcastChange()
        {
            // Observers must not subscribe or unsubscribe inside OnNext, because changing the list
            // during this loop throws.
            foreach (IObserver<TableUpdateData> observer in m_observers)
            {
                // Sends only the default value, so observers learn that the table changed but not
                // which rows.
                observer.OnNext(default(TableUpdateData));
            }
        }

        private class Subscription : IDisposable
        {
            public Subscription( List<IObserver<TableUpdateData>> observers, IObserver<TableUpdateData> observer )
            {
                m_observers = observers;
                m_observer = observer;
            }

            public void Dispose()
            {
                m_observers.Remove(m_observer);
            }

            private List<IObserver<TableUpdateData>> m_observers;
            private IObserver<TableUpdateData> m_observer;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Replaces the displayed list with a new one, so any row index taken before this call may
        /// point at a different record.
        /// </summary>
        protected void FilterDisplayedRows()
        {
            m_displayedTableData = m_tableData.Values.Where(FilterRow).ToList();
        }

        /// <summary>
        /// With no sort column set this sorts by column 0, and it throws if Columns is empty.
        /// </summary>
        protected void SortDisplayedRows()
        {
            RowComparer sorter = new RowComparer(Columns[m_currentSortColumn].Accessor, m_sortAscending);
            m_displayedTableData.Sort(sorter);
        }

        #endregion

        #region Protected Variables

        /// <summary>
        /// The data shown in the table - sorted
        /// </summary>
        protected SortedList<string, object> m_tableData = new SortedList<string, object> ();

        #endregion

        #region Private Variables

        /// <summary>
        /// The current rows to show after filtering and sorting
        /// </summary>
        private List<object> m_displayedTableData = new List<object> ();

        /// <summary>
        /// How we want to filter the rows in the table
        /// </summary>
        private ITableFilter m_filterExpression = new AndTableFilter (new List<ITableFilter>());

        /// <summary>
        /// Which direction to sort by
        /// </summary>
        private bool m_sortAscending = true;

        /// <summary>
        /// Which column we are currently sorting by
        /// </summary>
        private int m_currentSortColumn;

        #endregion
        
        #region Private Methods

        private void CheckColumn(int column)
        {
            if (column < 0 || column >= GetNumColumns())
                throw new IndexOutOfRangeException($"DeadlineTableModel: column {column} does not exist");
        }

        private void CheckRow(int row)
        {
            if (row < 0 || row >= GetNumRows())
                throw new IndexOutOfRangeException($"DeadlineTableModel: row {row} does not exist");
        }

        private bool FilterRow(object row)
        {
            // No filter shows every row.
            return FilterExpression?.Match(row) ?? true;
        }
        #endregion
    }
}
