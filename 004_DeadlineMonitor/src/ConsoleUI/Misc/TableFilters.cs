using System;
using System.Collections.Generic;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.Misc
{
    /// <summary>
    /// Lets a row through when every filter does; with no filters, every row.
    /// </summary>
    public class AndTableFilter : ITableFilter
    {
        private readonly List<ITableFilter> m_filters;

        public AndTableFilter(List<ITableFilter> filters)
        {
            m_filters = filters;
        }

        public bool Match(object row)
        {
            return m_filters.All(f => f.Match(row));
        }
    }

    /// <summary>
    /// Lets a row through when its column's text is one of the allowed values.
    /// </summary>
    public class QuickTableFilter : ITableFilter
    {
        private readonly Func<object, string> m_colAccessor;
        private readonly HashSet<string> m_allowed;

        public QuickTableFilter(Func<object, string> colAccessor, HashSet<string> allowed)
        {
            m_colAccessor = colAccessor;
            m_allowed = allowed;
        }

        public bool Match(object row)
        {
            return m_allowed.Contains(m_colAccessor(row));
        }
    }

    /// <summary>
    /// Lets a row through when its column's text passes one operation of the column's filter type
    /// against the user's value.
    /// </summary>
    public class ColumnTableFilter : ITableFilter
    {
        private readonly Func<object, string> m_colAccessor;
        private readonly IFilterType m_filterType;
        private readonly int m_operation;
        private readonly string m_userValue;

        public ColumnTableFilter(Func<object, string> colAccessor, IFilterType filterType, int operation, string userValue)
        {
            m_colAccessor = colAccessor;
            m_filterType = filterType;
            m_operation = operation;
            m_userValue = userValue;
        }

        public bool Match(object row)
        {
            return m_filterType.Match(m_colAccessor(row), m_operation, m_userValue);
        }
    }
}
