using System;
using System.IO;

namespace DeadlineMonitor.ConsoleUI.Canvas
{
	/// <summary>
	/// An implementation of <see cref="ICanvas"/> that manages writing out directly to the console.
	/// </summary>
	public class ConsoleCanvas : ICanvas
	{
		public Size Dimensions { get; set; }

		/// <summary>
		/// This canvas' virtual offset for its top-left position
		/// </summary>
		private Point offset = new Point( 0, 0 );

		/// <summary>
		/// The current text-write position
		/// </summary>
		private Point currTextPosition = new Point( 0, 0 );

		/// <summary>
		/// The current write position
		/// </summary>
		public Point CursorPosition { get => currTextPosition; set => currTextPosition = value; }

		/// <summary>
		/// Colors read and write the global Console state, so every ConsoleCanvas and sub-canvas
		/// sees the same values.
		/// </summary>
		public ConsoleColor ForegroundColor { get => Console.ForegroundColor; set => Console.ForegroundColor = value; }
		public ConsoleColor BackgroundColor { get => Console.BackgroundColor; set => Console.BackgroundColor = value; }

		public ConsoleCanvas( Point offset, Size dimensions )
		{
			this.offset = offset;
			Dimensions = dimensions;
		}

		public ICanvas MakeSubCanvas( Point origin )
		{
			return new ConsoleCanvas( new Point( offset.X + origin.X,
												 offset.Y + origin.Y ),
									  Dimensions );
		}

		/// <summary>
		/// Clear ignores the offset and Dimensions and wipes the entire window.
		/// </summary>
		public void Clear()
		{
			//Clears the console window
			//
			//NOTE: We explicitly ignore this when the console window has a height of 0, because that means
			//No window is attached (such as when you run this as part of a piped command). In that situation,
			//calling Clear() will cause an IOException (Invalid Handle value). The only time Clear() occurs is when terminal
			//dimensions are resized, so we shouldn't bother with the Clear if there is no actual console
			if( Console.WindowHeight > 0 )
			{
				Console.Clear();
			}
		}

		public void WriteWrapped( string text, int width )
		{
			int start = 0;
			while( start < text.Length )
			{
				int length = Math.Min( width, text.Length - start );

				Write( text.Substring( start, length ), false );
				start += length;
				CursorPosition = new Point( CursorPosition.X, CursorPosition.Y + 1 );
			}
		}

		public void Write( string text, bool invertColour = false )
		{
			if( text.Length == 0 )
			{
				return;
			}

			//Write out each character to the canvas if they're within bounds
			int winHeight = Console.WindowHeight;
			if( winHeight <= 0 )
			{
				//We're not attached to a console, or the console window has 0 height, so we shouldn't bother writing
				return;
			}

			if( Console.WindowWidth <= 0 )
			{
				//We're not attached to a console, or the console window has 0 width, so we shouldn't bother writing
				return;
			}

			// The first value is the column (X) and the second the row (Y). The Point below is
			// built as (X, Y).
			int textWritingColumn = CursorPosition.X + offset.X,
				textWritingRow = CursorPosition.Y + offset.Y;

			//Write out text from left to right. Each 'char' is a 'pixel' on the screen.

			//Our row Y coordinate bounds, in console coords
			int rowBounds_low = Math.Max( 0, offset.Y );
			// This is the right-hand X bound in console columns, capped by the window width.
			int colBounds_high = Math.Min( offset.X + Dimensions.Width, Console.WindowWidth ) - 1;
			// This is the bottom Y bound, capped by the window height.
			int rowBounds_high = Math.Min( offset.Y + Dimensions.Height, Console.WindowHeight ) - 1;

			//Our column X coordinate bounds, in console coords
			int colBounds_low = Math.Max( 0, offset.X );

			//From our offset position, write the string over to the Console
			Point textPosition = new Point( textWritingColumn, textWritingRow );

			if( textPosition.Y < rowBounds_low || textPosition.Y > rowBounds_high )
			{
				return;
			}

			if( textPosition.X < colBounds_low )
			{
				if( colBounds_low - textPosition.X < text.Length )
				{
					//Cut off the part of the string that is before the left X bound
					if( colBounds_low - textPosition.X > text.Length )
					{
						return;
					}
					else
					{
						text = text.Substring( colBounds_low - textPosition.X );
						textPosition.X = colBounds_low;
					}
				}
			}

			if( textPosition.X + text.Length - 1 > colBounds_high )
			{
				//Cut off the part of the string that is after the right X bound
				text = text.Substring( 0, Math.Max( colBounds_high - textPosition.X + 1, 0 ) );
			}

			if( textPosition.X < colBounds_low || textPosition.X > colBounds_high )
			{
				//Don't write out this text, as it's beyond our horizontal bounds
				return;
			}

			if( textPosition.Y < rowBounds_low || textPosition.Y > rowBounds_high )
			{
				//Don't write to the console at this character's position, as it's beyond our vertical dimensions
				return;
			}

			try
			{
				//Write out our string to the console
				if( invertColour )
				{
					invertColors();
				}

				Console.ForegroundColor = ForegroundColor;
				Console.BackgroundColor = BackgroundColor;
				// SetCursorPosition throws ArgumentOutOfRangeException outside the console buffer.
				// The catch below turns that into a silent no-op.
				Console.SetCursorPosition( textPosition.X, textPosition.Y );
				Console.Write( text );
				return;
			}
			catch( Exception ex ) when( ex is IOException || ex is ArgumentOutOfRangeException )
			{
				//There's no console to write out to, or we're writing out somewhere outside the screen
				return;
			}
			finally
			{
				if( invertColour )
				{
					invertColors();
				}
			}
		}

		private void invertColors()
		{
			ConsoleColor previousForeground = ForegroundColor;
			ForegroundColor = BackgroundColor;
			BackgroundColor = previousForeground;
		}

		public void Resize( Size newSize )
		{
			if( !Dimensions.Equals( newSize ) )
			{
				Dimensions = newSize;

				//Clear the whole screen since the dimensions changed, so we don't paint over an expanded area
				Clear();
			}
		}
	}
}
