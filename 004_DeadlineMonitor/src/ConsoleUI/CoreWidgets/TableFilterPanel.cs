using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.DeadlineWidgets;
using DeadlineMonitor.ConsoleUI.Layout;
using DeadlineMonitor.ConsoleUI.Misc;
using DeadlineMonitor.ConsoleUI.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeadlineMonitor.ConsoleUI.CoreWidgets
{
    /// <summary>
    /// The filter panel under a table. It shows a row of toggles for each quick-filtered column
    /// (one per value in that column), a value filter "Filter: column operation value", and the
    /// Apply and Clear buttons. Apply, or Enter in the value, filters the model's rows by the
    /// toggled values and the value filter together; Clear shows every row again.
    /// </summary>
    public class TableFilterPanel : Widget, IObserver<TableUpdateData>
    {
        private readonly ITableModel m_model;
        private readonly IDisposable m_subscription;
        private readonly Dictionary<int, BlockLayout> m_quickRows = new Dictionary<int, BlockLayout>();
        private readonly Dictionary<int, QuickFilterWidget> m_quickFilters = new Dictionary<int, QuickFilterWidget>();
        private readonly Dictionary<int, List<string>> m_quickOptions = new Dictionary<int, List<string>>();
        private readonly FlowLayout m_valueRow;
        private readonly Dropdown m_columnChoice;
        private readonly TextInput m_value;
        private Dropdown m_operationChoice;
        private readonly Widget m_root;

        public TableFilterPanel(ToolkitContext ctx, Size size, Point origin, ITableModel model)
            : base(ctx, size, origin, false)
        {
            m_model = model;
            m_root = new BlockLayout(ctx, size, new Point(0, 0), 0);
            for (int column = 0; column < model.GetNumColumns(); ++column)
            {
                if (model.Columns[column].HasQuickFilters)
                {
                    // Each quick filter sits in a holder of its own, so it can be replaced in place.
                    m_quickRows[column] = new BlockLayout(ctx, size, new Point(0, 0), 0);
                    m_root.AddChild(m_quickRows[column]);
                }
            }
            RefreshQuickFilters(true);

            m_valueRow = new FlowLayout(ctx, size, new Point(0, 0));
            m_columnChoice = new Dropdown(model.Columns.Select(c => c.Name).ToList(), OnColumnChosen, ctx, new Point(0, 0));
            m_value = new TextInput(ctx, new Point(0, 0), Apply);
            m_valueRow.AddChild(new Label("Filter:", ctx, new Point(0, 0)));
            m_valueRow.AddChild(m_columnChoice);
            OnColumnChosen();
            m_root.AddChild(m_valueRow);

            FlowLayout buttons = new FlowLayout(ctx, size, new Point(0, 0));
            buttons.AddChild(new PushButton("Apply", Apply, ctx, new Point(0, 0)));
            buttons.AddChild(new PushButton("Clear", Clear, ctx, new Point(0, 0)));
            m_root.AddChild(buttons);
            AddChild(m_root);

            m_subscription = model.Subscribe(this);
        }

        public override int GetRecommendedHeight(int width)
        {
            return m_root.GetRecommendedHeight(width);
        }

        void IObserver<TableUpdateData>.OnCompleted()
        {
        }

        void IObserver<TableUpdateData>.OnError(Exception error)
        {
        }

        void IObserver<TableUpdateData>.OnNext(TableUpdateData value)
        {
            m_context.EQueue.EnqueueEvent(new Event(() => RefreshQuickFilters(false)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !m_disposed)
            {
                m_subscription.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the quick filters whose column values have changed. A filter with a value
        /// toggled on keeps its values until it is cleared, so the filter in use stays as shown.
        /// </summary>
        private void RefreshQuickFilters(bool clear)
        {
            bool changed = false;
            foreach (KeyValuePair<int, BlockLayout> row in m_quickRows)
            {
                List<string> options = m_model.GetUniqueColumnStrings(row.Key);
                if (m_quickFilters.TryGetValue(row.Key, out QuickFilterWidget old))
                {
                    if (!clear && (old.AnySelected() || options.SequenceEqual(m_quickOptions[row.Key])))
                    {
                        continue;
                    }
                    row.Value.RemoveChild(old);
                    old.Dispose();
                }
                ColumnInfo column = m_model.Columns[row.Key];
                m_quickFilters[row.Key] = new QuickFilterWidget(column.Name, options, m_context, new Point(0, 0), column.Accessor);
                m_quickOptions[row.Key] = options;
                row.Value.AddChild(m_quickFilters[row.Key]);
                changed = true;
            }
            if (changed)
            {
                m_context.Manager.QueueResetLayout();
                m_context.Manager.QueueRedraw();
            }
        }

        /// <summary>
        /// Offers the chosen column's operations.
        /// </summary>
        private void OnColumnChosen()
        {
            m_valueRow.RemoveChild(m_operationChoice);
            m_valueRow.RemoveChild(m_value);
            m_operationChoice = new Dropdown(m_model.Columns[m_columnChoice.Selected].FilterType.Operations, () => { }, m_context, new Point(0, 0));
            m_valueRow.AddChild(m_operationChoice);
            m_valueRow.AddChild(m_value);
            m_context.Manager.QueueResetLayout();
            m_context.Manager.QueueRedraw();
        }

        private void Apply()
        {
            List<ITableFilter> filters = m_quickFilters.Values.Where(q => q.AnySelected()).Select(q => q.Filter).ToList();
            if (m_value.Text.Length > 0)
            {
                ColumnInfo column = m_model.Columns[m_columnChoice.Selected];
                filters.Add(new ColumnTableFilter(column.Accessor, column.FilterType, m_operationChoice.Selected, m_value.Text));
            }
            m_model.FilterExpression = new AndTableFilter(filters);
        }

        private void Clear()
        {
            m_value.Text = "";
            RefreshQuickFilters(true);
            m_model.FilterExpression = new AndTableFilter(new List<ITableFilter>());
        }
    }
}
