/*
 * Runs the Monitor as a text-mode UI. It starts job and slave data auto-updating, builds a toolkit
 * on a console canvas, and links the manager's ShutdownRequested event to the toolkit's quit. It
 * then shows three tabs: help text, a job list and a worker list, where each list is a collapsible
 * pairing of a table and its filter panel, both bound to one table model. The table models are
 * disposed once toolkit.Run returns.
 */
using System.Collections.Generic;
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Models;
using Deadline.Monitor;
using Deadline.Applications;

namespace DeadlineMonitor {
	/// <summary>
	/// Runs the Deadline Monitor with the Console UI
	/// </summary>
	public static class HeadlessMonitor
	{
		public static void Run( MonitorManager monitorManager)
		{
			StartAutoUpdating(monitorManager);

			// Every widget below is built with this toolkit's context.
			ToolkitManager toolkit = new ToolkitManager(
				new ConsoleUI.Canvas.ConsoleCanvas(
					new Point(0, 0),
					new Size(0, 0)
				)
			);

			ToolkitContext context = toolkit.Context;
			// A shutdown request (termination signal, -shutdown) quits the UI like Q.
			monitorManager.ShutdownRequested += toolkit.QueueQuit;

			// The using blocks keep both models alive for the whole of toolkit.Run and dispose
			// them when it returns.
			using (SlaveTableModel slaveTableModel = new SlaveTableModel(context, monitorManager.DataController.SlaveStorage))
			{
				using (JobTableModel jobTableModel = new JobTableModel(context, monitorManager.DataController.JobStorage))
				{
					Widget helpScreen = HelpScreen(context);
					Widget workerScreen = WorkersScreen(context, slaveTableModel);
					Widget jobs = JobsView(context, jobTableModel);

					// widgets and tabNames are matched by position: tab 0 "Help" shows helpScreen,
					// tab 1 shows jobs, tab 2 shows workerScreen. Keep both lists in the same
					// order.
					List<Widget> widgets = new List<Widget>
					{
						helpScreen,
						jobs,
						workerScreen
					};

					List<string> tabNames = new List<string>
					{
						"Help",
						"Jobs",
						"Workers"
					};

					TabGroup tabgroup = new TabGroup(
						widgets,
						tabNames,
						context,
						new Size(10, 10),
						new Point(0, 0)
					);

					// Starts the UI with the tab group as its root widget.
					toolkit.Run(tabgroup);
				}
			}
		}

		/// <summary>
		/// Starts the job controller and slave storage, which back the two table models.
		/// </summary>
		private static void StartAutoUpdating(MonitorManager monitorManager)
		{
			monitorManager.DataController.JobController.StartAutoUpdating();
			monitorManager.DataController.SlaveStorage.StartAutoUpdating();
		}

		/// <summary>
		/// Labels sit on rows 0, 2, 4, 5, 6, 8 and 9, so rows 1, 3 and 7 stay blank as spacing; the
		/// title is indented 5 columns.
		/// </summary>
		private static Widget HelpScreen(ToolkitContext context)
		{
			BlockLayout helpScreen = new BlockLayout(
				context,
				new Size(60, 10),
				new Point(0, 0),
				1
			);

			helpScreen.AddChild(new Label(
				"Welcome to the (-nogui) Deadline Monitor Mode",
				context,
				new Point(5, 0)
			));

			helpScreen.AddChild(new Label(
				"Use [Q] to quit the application",
				context,
				new Point(0, 2)
			));

			helpScreen.AddChild(new Label(
				"Use [R] for a screen redraw",
				context,
				new Point(0, 4)
			));

			helpScreen.AddChild(new Label(
				"Use [N] or [P] to cycle through the tabs",
				context,
				new Point(0, 5)
			));

			helpScreen.AddChild(new Label(
				"Use [Tab] or [Shift]+[Tab] to cycle widgets within a screen",
				context,
				new Point(0, 6)
			));

			helpScreen.AddChild(new Label(
				"Use [Arrows] and [Enter] to navigate lists",
				context,
				new Point(0, 8)
			));

			helpScreen.AddChild(new Label(
				"Use [F] to toggle the filter view in a list",
				context,
				new Point(0, 9)
			));

			return helpScreen;
		}

		/// <summary>
		/// The slave table and its filter panel share one model and one nominal size and origin;
		/// CollapsibleWidget holds both, and the help text says [F] toggles the filter view.
		/// </summary>
		private static Widget WorkersScreen(
			ToolkitContext context,
			DeadlineTableModel slaveTableModel
		) {
			int width = 10;
			int height = 10;
			Size size = new Size(
				width,
				height
			   );

			Point point = new Point(0, 0);

			Table slaveListPanel = new Table(
				context,
				size,
				point,
				slaveTableModel,
				false
			);

			TableFilterPanel slaveFilterPanel = new TableFilterPanel(
				context,
				size,
				point,
				slaveTableModel
			);

			CollapsibleWidget slavePanel = new CollapsibleWidget(
				slaveListPanel,
				slaveFilterPanel,
				context,
				size,
				point
			);

			return slavePanel;
		}

		/// <summary>
		/// Built like the workers screen, but the list is a JobTable over the job model.
		/// </summary>
		private static Widget JobsView(
			ToolkitContext context,
			JobTableModel jobTableModel
		) {
			int width = 10;
			int height = 10;

			Size size = new Size(
				width,
				height
			);

			Point point = new Point(0, 0);

			var jobList = new JobTable(
				context,
				size,
				point,
				jobTableModel
			);

			var jobFilterPanel = new TableFilterPanel(
				context,
				size,
				point,
				jobTableModel
			);

			var jobPanel = new CollapsibleWidget(
				jobList,
				jobFilterPanel,
				context,
				size,
				point
			);

			return jobPanel;
		}
		
	}

}
