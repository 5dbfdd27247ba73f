using System;

namespace DeadlineMonitor.ConsoleUI.Core
{
	/// <summary>
	/// <para>I am an item which is given the same time as an <see cref="IEventQueue"/>, which is used to manage
	/// the global toolkit which writes out UI. I provide a higher level set of operations which can do more than just
	/// construct events which are added to the queue.
	/// </para>
	/// <para>
	/// I am used in <see cref="ToolkitContext"/> with a few other items.
	/// </para>
	/// </summary>
	public interface IToolkitManager
	{
		/// <summary>
		/// Starts an event to rerender the UI. This event will be a 'Redraw' event,
		/// which means that it gets debounced by the toolkit manager in <see cref="IEventQueue.DequeueReadyEvent(DateTimeOffset)"/>.
		/// </summary>
		void QueueRedraw();
		/// <summary>
		/// Starts a 'forced redraw' event, which does not get debounced when it is dequeued by the toolkit manager
		/// in <see cref="IEventQueue.DequeueReadyEvent(DateTimeOffset)"/>. This is used rarely.
		/// </summary>
		void QueueForceRedraw();
		/// <summary>
		/// Resets the 'dirty' layout of the whole screen you are on
		/// </summary>
		void QueueResetLayout();
		/// <summary>
		/// Adds a keypress event to the queue.
		/// You should only have 1 of these enqueued for each actual keypress, as you do not want key press behavior to be repeated.
		/// <para>
		/// The keypress is the actual <see cref="ConsoleKeyInfo"/> data object which is returned by <see cref="Console.ReadKey()"/>.
		/// This is what the input thread handles.
		/// </para>
		/// </summary>
		/// <param name="key"></param>
		void QueueKeypress( ConsoleKeyInfo key );
		/// <summary>
		/// Enqueues an event to quit and end the main event loop in <see cref="IEventQueue.DequeueReadyEvent(DateTimeOffset)"/> callers.
		/// </summary>
		void QueueQuit();
	}
}
