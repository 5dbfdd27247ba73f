using System;

namespace DeadlineMonitor.ConsoleUI.Core
{
	/// <summary>
	/// The kind of event that we could be dealing with
	/// </summary>
	public enum EventType
	{
		/// <summary>
		/// The event means we want to redraw.
		/// Since we remove it on the first matched event, it can be used to debounce
		/// many 'dirty' values on contiguous/adjacent subscreen UI redraws.
		/// </summary>
		Redraw,
		/// <summary>
		/// Any event that is not a debounced redraw.
		/// </summary>
		Other
	}

	public interface IEventQueue
	{
		/// <summary>
		/// Adds the given event to the queue.
		/// </summary>
		void EnqueueEvent( Event e );

		/// <summary>
		/// Takes the next event that is ready to be handled at the given time.
		/// </summary>
		Event DequeueReadyEvent( DateTimeOffset now );
	}
}
