using System;

namespace DeadlineMonitor.ConsoleUI.Canvas
{
	/// <summary>
	/// I used to be an immutable class but got switched to being an immutable struct for performance reasons.
	/// </summary>
	public struct Size
	{
		/// <summary>
		/// Readonly getters let a Size be read through readonly references without defensive
		/// copies. Width and Height still have setters.
		/// </summary>
		public int Width { readonly get; set; }
		public int Height { readonly get; set; }

		public Size( int width, int height )
		{
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Call this before using a Size for buffer allocation. Width*Height with a negative side
		/// cannot produce a valid array.
		/// </summary>
		public void ValidateNonNegative()
		{
			if( Height < 0 )
			{
				throw new InvalidOperationException( $"Size: Height is a negative value ({Height})" );
			}
			if( Width < 0 )
			{
				throw new InvalidOperationException( $"Size: Width is a negative value ({Width})" );
			}
		}
	}
}
