using System;

namespace DeadlineMonitor.ConsoleUI.Canvas
{
	/// <summary>
	/// Interface which allows writing text to the screen.
	/// </summary>
	public interface ICanvas
	{
		/// <summary>
		/// Area of the terminal that we are currently drawing.
		/// </summary>
		Size Dimensions { get; set; }

		/// <summary>
		/// Point representing where to draw the next character. If we would be writing characters offscreen as indicated by <see cref="Dimensions"/>,
		/// then we consider those to be already drawn and we do nothing.
		/// </summary>
		Point CursorPosition { get; set; }

		/// <summary>
		/// The foreground color of the text written to the canvas. This foreground color gets applied to every character
		/// when calling the write commands on this canvas (<see cref="Write(string, bool)"/> and <see cref="WriteWrapped(string, int)"/>).
		/// Setting this property will automatically set the foreground color to write out to.
		/// </summary>
		ConsoleColor ForegroundColor { get; set; }

		/// <summary>
		/// The background color of the text written to the canvas. This background color gets applied to every character
		/// when calling the write commands on this canvas (<see cref="Write(string, bool)"/> and <see cref="WriteWrapped(string, int)"/>).
		/// Setting this property will automatically set the background color to write out to.
		/// </summary>
		ConsoleColor BackgroundColor { get; set; }

		/// <summary>
		/// Creates a new subcanvas based on this class that starts with the given origin offset <paramref name="origin"/>
		/// relative to this canvas's starting origin, and has the same dimensions of this canvas. Any writes to this
		/// returned canvas will only occur if writing to a position within this canvas after offset that coordinate by the
		/// given origin.
		/// <para>
		/// The backing drawing stuff will use the same drawing functions as the parent canvas, but with the origin of
		/// drawing offset by <paramref name="origin"/> and only drawing chars that would occur within the canvas.
		/// </para>
		/// </summary>
		/// <param name="origin">The relative number of characters to move this canvas's origin over by. This must be
		/// a non-negative number.</param>
		ICanvas MakeSubCanvas( Point origin );

		/// <summary>
		/// Clears the given canvas so that the next thing drawn to it will be drawn onto now blank space.
		/// In a <see cref="ConsoleCanvas"/>, this clears the whole console via <see cref="Console.Clear"/>.
		/// In a <see cref="ConsoleBufferCanvas"/> this resets the backing buffer.
		/// </summary>
		void Clear();

		/// <summary>
		/// Writes the given string to the canvas at the given <see cref="CursorPosition"/>.
		/// </summary>
		/// <param name="text">The text to write to the canvas. Cannot contain newlines or escape sequences.</param>
		/// <param name="invertColour">Flag for whether to invert the foreground and backgrounds colors while writing this specific text.
		/// This meant to be used to highlight text.</param>
		void Write( string text, bool invertColour = false );

		/// <summary>
		/// Writes the given <paramref name="text"/> to this canvas, wrapping longer-than-width strings by splitting them up
		/// into multiple lines. The Y coordinate of the cursor is incremented after each written line.
		/// </summary>
		/// <param name="text">The text to write out to the canvas.</param>
		/// <param name="width">The width at which to perform line wraps. Cannot be less than 1.</param>
		void WriteWrapped( string text, int width );

		/// <summary>
		/// Resizes this canvas to the new given size.
		/// </summary>
		/// <param name="newSize">The new dimensions of this canvas</param>
		void Resize( Size newSize );
	}
}
