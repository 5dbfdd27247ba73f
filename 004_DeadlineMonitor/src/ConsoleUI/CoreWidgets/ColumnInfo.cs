/*
 * Describes table columns and how rows are ordered. A column pairs a display name with an accessor
 * that turns a row object into a string, a filter type, and a flag for whether quick filters are
 * offered. The comparer sorts rows by the string one accessor returns, optionally in reverse.
 */
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.Misc;
using System;
using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    public class ColumnInfo
    {
        private readonly string m_name;
        private readonly Func<object, string> m_accessor;
        private readonly IFilterType m_filterType;
        private readonly bool m_quickFiltered;

        public ColumnInfo(string name, Func<object, string> accessor, IFilterType filterType, bool hasQuickFilters = false)
        {
            // Accessor and filter type are required; the name is not checked and may be null.
            if (accessor == null) { throw new ArgumentNullException("accessor", "accessor must not be null"); }
            if (filterType == null) { throw new ArgumentNullException("filterType", "filterType must not be null"); }
            m_name = name;
            m_accessor = accessor;
            m_quickFiltered = hasQuickFilters;
            m_filterType = filterType;
        }

        /// <summary>
        /// Columns built without a filter type get a string filter.
        /// </summary>
        public ColumnInfo(string name, Func<object, string> accessor, bool quickFilter = false) : this(name, accessor, new StringFilterType(), quickFilter) { }

        public string Name { get { return m_name; } }

        public Func<object, string> Accessor { get { return m_accessor; } }

        public IFilterType FilterType { get { return m_filterType; } }

        public bool HasQuickFilters { get { return m_quickFiltered; } }
    }

    public class RowComparer : IComparer<object>
    {
        private Func<object, string> m_accessor;
        private bool m_ascending;

        public RowComparer(Func<object, string> accessor, bool ascending)
        {
            m_accessor = accessor;
            m_ascending = ascending;
        }
        /// <summary>
        /// Rows compare by their accessor strings using string.CompareTo. Descending order negates
        /// the result: comparing "a" with "b" gives a negative value, which becomes positive, so
        /// "b" sorts first.
        /// </summary>
        int IComparer<object>.Compare(object x, object y)
        {
            string s1 = m_accessor(x);
            string s2 = m_accessor(y);
            int res = s1.CompareTo(s2);
            return m_ascending ? res : -res;
        }
    }
}
