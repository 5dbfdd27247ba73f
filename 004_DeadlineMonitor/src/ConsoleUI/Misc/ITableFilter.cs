namespace DeadlineMonitor.ConsoleUI.Misc
{
	/// <summary>
	/// Item that filters rows of a given table model.
	/// </summary>
	public interface ITableFilter
	{
		/// <returns>This function returns <see langword="true"/> if
		/// <paramref name="row"/> matches the currently-set filtering options,
		/// and it should recieve new rows in its callbacks. <see langword="false"/>
		/// otherwise.</returns>
		bool Match( object row );
	}
}
