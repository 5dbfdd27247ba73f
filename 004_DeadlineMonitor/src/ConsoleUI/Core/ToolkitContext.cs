using DeadlineMonitor.ConsoleUI.CoreWidgets;


namespace DeadlineMonitor.ConsoleUI.Core
{
	/// <summary>
	/// Simple holder object for handy important items in the toolkit
	/// </summary>
	public struct ToolkitContext
	{
		/// <summary>
		/// Queue of events which the UI toolkit handles
		/// </summary>
		public IEventQueue EQueue;
		/// <summary>
		/// Manages the events inside of the queue, and handles global keypress behavior
		/// </summary>
		public IToolkitManager Manager;
		/// <summary>
		/// ToolkitContext is a struct, so copies share the same queue, manager and root references.
		/// </summary>
		public RootPane RootWidget;
	}
}
