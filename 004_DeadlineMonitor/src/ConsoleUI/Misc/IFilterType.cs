using System.Collections.Generic;

namespace DeadlineMonitor.ConsoleUI.Misc
{
	/// <summary>
	/// This is one kind of comparison a user can pick for a column filter.
	/// </summary>
	public interface IFilterType
	{
		/// <summary>
		/// When this filter type is be selected, these may be the actual filter
		/// opererators to select.
		/// </summary>
		List<string> Operations { get; }

		/// <summary>
		/// Given the value to filter on, and an indication of which way to operate,
		/// gives the value to match <paramref name="data"/> against in this filter type
		/// implementation. Returns true if the filter lets the item through.
		/// </summary>
		/// <param name="data">The string recieved from table</param>
		/// <param name="operation">This these are given by the values in <see cref="Operations"/>.</param>
		/// <param name="userValue">The filtering value, given by the user.</param>
		bool Match( string data, int operation, string userValue );
	}
}
