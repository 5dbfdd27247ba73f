namespace DeadlineMonitor.ConsoleUI.Canvas
{
	/// <summary>
	/// I am a struct rather than a tuple because I am constructed and destructed *a lot* per frame
	/// over time. Not as useful to use structs for <see cref="Size"/>, but that's done for consistency.
	/// </summary>
	public struct Point
	{
		/// <summary>
		/// Readonly getters let a Point be read through readonly references without defensive
		/// copies.
		/// </summary>
		public int X { readonly get; set; }
		public int Y { readonly get; set; }

		public Point( int x, int y )
		{
			X = x;
			Y = y;
		}
	}
}
