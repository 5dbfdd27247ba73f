using System;
using System.Collections.Generic;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;


namespace DeadlineMonitor.ConsoleUI.Models
{
	/// <summary>
	/// Subscribers receive TableUpdateData notifications through the IObservable contract.
	/// </summary>
	public interface ITableModel : IObservable<TableUpdateData>
	{
		int SortColumn { get; set; }

		ColumnInfo[] Columns { get; }

		ITableFilter? FilterExpression { get; set; }

		string GetColumnName( int column );

		/// <summary>
		/// The column argument is an index into Columns, the same index GetData uses.
		/// </summary>
		List<string> GetUniqueColumnStrings( int column );

		/// <summary>
		/// The row index passed to GetData and GetRow counts unsorted, unfiltered rows, so this is
		/// the total before filtering.
		/// </summary>
		int GetNumRows();
		int GetNumColumns();

		/// <summary>
		/// Gets the data string, at the given cell index. <paramref name="row"/> is the unsorted,
		/// unfiltered row index of the cell. <paramref name="column"/> is the column index of the data cell.
		/// <para>
		/// If the row or column given are out of bounds, an empty string is returned, and the function does not crash.
		/// </para>
		/// </summary>
		string GetData( int row, int column );

		/// <summary>
		/// <para>
		/// Returns the row object data corresponding to the given row number.
		/// This is to keep this generic type.
		/// </para>
		/// </summary>
		object GetRow( int row );
	}
}
