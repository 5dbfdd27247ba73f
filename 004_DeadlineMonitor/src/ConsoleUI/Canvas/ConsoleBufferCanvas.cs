using System;
using System.Text;

namespace DeadlineMonitor.ConsoleUI.Canvas
{
	/// <summary>
	/// An implementation of <see cref="ICanvas"/> that stores a 2D array of characters instead of writing directly to the console,
	/// unlike <see cref="ConsoleCanvas"/>. This is used to allow swapping back and forth between one canvas that was just written to,
	/// and one that contains what is currently on the console. The canvases can then be compared to only get new characters to be written
	/// using the <see cref="PaintBuffer(ConsoleBufferCanvas, ICanvas)"/> function.
	/// </summary>
	public class ConsoleBufferCanvas : ICanvas
	{
		public Point CursorPosition { get => m_cursorPosition; set => m_cursorPosition = value; }

		/// <summary>
		/// This canvas' virtual offset for its top-left position
		/// </summary>
		private Point m_offset = new Point( 0, 0 );

		private Point m_cursorPosition = new Point( 0, 0 );

		/// <summary>
		/// The 2D array of characters representing this console canvas
		/// </summary>
		private BufferPixel[] m_chars;

		public Size Dimensions { get; set; }
		public BufferPixel[] Buffer { get => m_chars; }

		public ConsoleColor ForegroundColor { get; set; } = ConsoleColor.Gray;
		public ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;

		public ConsoleBufferCanvas( Size size )
		{
			m_offset = new Point( 0, 0 );
			Dimensions = size;

			m_chars = NewBufferArray( size.Width, size.Height );
		}

		private ConsoleBufferCanvas( Size size
				, Point offset
				, BufferPixel[] buffer )
		{
			Dimensions = size;
			m_offset = offset;
			m_chars = buffer;
		}

		public ICanvas MakeSubCanvas( Point origin )
		{
			Point subOrigin = new Point( m_offset.X + origin.X, m_offset.Y + origin.Y );

			// The sub-canvas shares this array, so its writes land in the same buffer until either
			// side swaps in a new array through Clear, Resize or PaintBuffer. It keeps the full
			// Dimensions, so clipping is against the whole buffer, not a sub-area.
			return new ConsoleBufferCanvas( Dimensions, subOrigin, m_chars );
		}

		public void Clear()
		{
			// The fresh spaces take the current Foreground/BackgroundColor, so cleared cells carry
			// whatever colors are set at the time of the call.
			m_chars = NewBufferArray( Dimensions.Width, Dimensions.Height );
		}

		public void WriteWrapped( string text, int width )
		{
			int start = 0;
			while( start < text.Length )
			{
				// The last slice may be shorter than width. For example, a 10-char text at width 4
				// writes 4, 4, then 2 chars on three rows.
				int length = Math.Min( width, text.Length - start );

				Write( text.Substring( start, length ), false );
				start += length;
				CursorPosition = new Point( CursorPosition.X, CursorPosition.Y + 1 );
			}
		}

		public void Write( string text, bool inverted = false )
		{
			if( text.Length == 0 )
			{
				return;
			}
			if( Dimensions.Height == 0 || Dimensions.Width == 0 )
			{
				return;
			}

			//Our Y and right X coordinate bounds, in buffer coords
			int rowLow = 0;
			int colHigh = Dimensions.Width - 1;
			int rowHigh = Dimensions.Height - 1;

			//Our left X coordinate bound, in buffer coords
			int colLow = 0;

			// Bounds are checked in buffer coordinates after adding the offset, so a sub-canvas
			// can write anywhere in the shared buffer.
			Point position = new Point( m_offset.X + CursorPosition.X, m_offset.Y + CursorPosition.Y );

			if( position.Y < rowLow || position.Y > rowHigh )
			{
				return;
			}

			if( position.X < colLow )
			{
				//Cut off the part of the string that is before the left X bound
				if( -position.X > text.Length )
				{
					return;
				}
				else
				{
					text = text.Substring( -position.X );
					position.X = 0;
				}
			}

			// Right-edge clip. With colHigh 79, X 78 and "abcd", only "ab" is kept.
			if( position.X + text.Length - 1 > colHigh )
			{
				//Cut off the part of the string that is after the right X bound
				text = text.Substring( 0, Math.Max( colHigh - position.X + 1, 0 ) );
			}

			if( position.X < colLow || position.X > colHigh || position.Y < 0 || position.Y > rowHigh )
			{
				//This pixel is outside our bounds.
				return;
			}

			// Row-major index. With width 80, position (5,2) maps to 5 + 2*80 = 165.
			int index = position.X + (position.Y * Dimensions.Width);
			try
			{
				if( inverted )
				{
					// The swap is undone in finally, so the color properties are unchanged after
					// the call even if the loop throws.
					invertColors();
				}

				//Write our pixel data to the local buffer at the desired index.
				for( int charIndex = 0; charIndex < text.Length; charIndex++ )
				{
					m_chars[ index ] = new BufferPixel
					{
						Value = text[ charIndex ],
						ForegroundColor = ForegroundColor,
						BackgroundColor = BackgroundColor
					};
					index++;
				}
			}
			finally
			{
				if( inverted )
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

		/// <summary>
		/// Given another <see cref="ConsoleBufferCanvas"/>, takes the given canvas and compares it with the current one,
		/// and writes differences to the given output canvas.
		/// </summary>
		/// <param name="nextCanvas">The next canvas to paint. Must have the same dimensions as this canvas.</param>
		public void PaintBuffer( ConsoleBufferCanvas nextCanvas, ICanvas outputCanvas )
		{
			if( nextCanvas.Dimensions.Width != Dimensions.Width || nextCanvas.Dimensions.Height != Dimensions.Height )
			{
				throw new ArgumentException( $"nextCanvas must have the same Dimensions value as this", nameof( nextCanvas ) );
			}
			if( outputCanvas.Dimensions.Width != Dimensions.Width || outputCanvas.Dimensions.Height != Dimensions.Height )
			{
				throw new ArgumentException( $"outputCanvas must have the same Dimensions value as this", nameof( outputCanvas ) );
			}

			//The buffer of the canvas we are about to paint
			BufferPixel[] newBuffer = nextCanvas.Buffer;

			//The currently set consol colors of the output canvas
			ConsoleColor oldForegroundColor = outputCanvas.ForegroundColor;
			ConsoleColor oldBackgroundColor = outputCanvas.BackgroundColor;

			//The string of characters that will be printed. Can append multiple pixels values to this where possible.
			StringBuilder charBuffer = new StringBuilder();

			//Loop over each row
			for( int rowInd = 0; rowInd < Dimensions.Height; rowInd++ )
			{
				//Clear out our char buffer for this row
				charBuffer.Clear();
				// These initial colors are never used, because they are only read once the run
				// holds at least one char.
				ConsoleColor charBufferFGColor = ConsoleColor.Black, charBufferBGColor = ConsoleColor.Black;

				//Print all of the characters in this row but only if they've changed since the last print
				for( int colInd = 0; colInd < Dimensions.Width; colInd++ )
				{
					int index = colInd + (rowInd * Dimensions.Width);

					BufferPixel oldChar = m_chars[ index ],
								newChar = newBuffer[ index ];

					//Should we continue current character buffer string, or clear it and start a new one with the new char?
					if( charBuffer.Length > 0
					 && oldChar.Value != newChar.Value
					 && newChar.ForegroundColor == charBufferFGColor
					 && newChar.BackgroundColor == charBufferBGColor )
					{
						//Continue the current char buffer and do not clear it
						charBuffer.Append( newChar.Value );
					}
					else
					{
						//Paint out the chars we have now (if any) and clear the buffer
						if( charBuffer != null && charBuffer.Length > 0 )
						{
							//Write this part of the buffer to the given canvas
							outputCanvas.CursorPosition = new Point( colInd - charBuffer.Length, rowInd );
							outputCanvas.ForegroundColor = charBufferFGColor;
							outputCanvas.BackgroundColor = charBufferBGColor;
							outputCanvas.Write( charBuffer.ToString() );

							//Clear our sub buffer
							charBuffer.Clear();
						}

						// Unchanged pixels are skipped, so nothing is written for them on the
						// output.
						if( !oldChar.Equals( newChar ) )
						{
							//Start a new char buffer with the new char
							charBufferFGColor = newChar.ForegroundColor;
							charBufferBGColor = newChar.BackgroundColor;
							charBuffer.Append( newChar.Value );
						}
					}
				}

				//Paint out the last chars of the row, if there are any left over
				if( charBuffer.Length > 0 )
				{
					// This flushes a run that reached the last column of the row.
					outputCanvas.CursorPosition = new Point( Dimensions.Width - charBuffer.Length, rowInd );
					outputCanvas.ForegroundColor = charBufferFGColor;
					outputCanvas.BackgroundColor = charBufferBGColor;
					outputCanvas.Write( charBuffer.ToString() );
				}
			}

			//Revert to the output's old foreground color, as we are done writing chars
			outputCanvas.ForegroundColor = oldForegroundColor;
			outputCanvas.BackgroundColor = oldBackgroundColor;

			//Our local buffer now holds what was just painted
			m_chars = newBuffer;
		}

		public void Resize( Size newSize )
		{
			// A resize to the same size keeps the buffer contents.
			if( !Dimensions.Equals( newSize ) )
			{
				Dimensions = newSize;
				Clear();
			}
		}

		public struct BufferPixel
		{
			public char Value;
			public ConsoleColor ForegroundColor;
			public ConsoleColor BackgroundColor;
		}

		/// <summary>
		/// w*h cells with all-space defaults in the current colors. Negative sizes make the array
		/// allocation throw.
		/// </summary>
		private BufferPixel[] NewBufferArray( int w, int h )
		{
			BufferPixel[] pixels = new BufferPixel[ w * h ];
			for( int i = 0; i < pixels.Length; i++ )
			{
				pixels[ i ] = new BufferPixel
				{
					Value = ' ',
					ForegroundColor = ForegroundColor,
					BackgroundColor = BackgroundColor
				};
			}

			return pixels;
		}
	}
}
