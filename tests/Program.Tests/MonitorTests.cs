using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.Slaves;
using DeadlineMonitor;
using DeadlineMonitor.ConsoleUI.Canvas;
using DeadlineMonitor.ConsoleUI.Core;
using DeadlineMonitor.ConsoleUI.CoreWidgets;
using DeadlineMonitor.ConsoleUI.Misc;
using DeadlineMonitor.ConsoleUI.Models;

using Xunit;

namespace Program.Tests
{
    public class MonitorTests : TestEnvironment
    {
        /// <summary>
        /// Redraw and layout requests are ignored because Screen redraws explicitly. Only quitting
        /// is recorded, so the test can check the Q key.
        /// </summary>
        private class Manager : IToolkitManager
        {
            public bool Quit;
            public void QueueRedraw() { }
            public void QueueForceRedraw() { }
            public void QueueResetLayout() { }
            public void QueueKeypress( ConsoleKeyInfo key ) { }
            public void QueueQuit() { Quit = true; }
        }

        private readonly Manager m_manager = new Manager();
        private readonly ToolkitContext m_context;

        public MonitorTests()
        {
            m_context = new ToolkitContext { EQueue = new EventQueue(), Manager = m_manager };
            // RootPane takes the context, so the context is built first.
            m_context.RootWidget = new RootPane( m_context );
        }

        /// <summary>
        /// Runs the queued events, lays the tree out on an 80x10 screen and returns what it draws.
        /// </summary>
        private string[] Screen()
        {
            // DateTimeOffset.MaxValue as "now" makes every queued event ready, delayed ones
            // included. Events queued by handlers run too, until the queue is empty.
            for( Event e; ( e = m_context.EQueue.DequeueReadyEvent( DateTimeOffset.MaxValue ) ) != null; )
            {
                e.Handler();
            }
            // The layout is resized before drawing, so it matches the 80x10 canvas.
            m_context.RootWidget.DispatchResize( new Size( 80, 10 ) );
            ConsoleBufferCanvas canvas = new ConsoleBufferCanvas( new Size( 80, 10 ) );
            m_context.RootWidget.BroadcastDraw( canvas );
            // The buffer is row-major with 80 cells per row. Trailing blanks are trimmed, so
            // assertions compare text only.
            return canvas.Buffer.Chunk( 80 ).Select( row => new string( row.Select( p => p.Value ).ToArray() ).TrimEnd() ).ToArray();
        }

        /// <summary>
        /// Presses keys by their ConsoleKey names ("+" before a name holds Shift), then types the text.
        /// </summary>
        private string[] Press( string[] keys, string text = "" )
        {
            foreach( string name in keys )
            {
                ConsoleKey key = Enum.Parse<ConsoleKey>( name.TrimStart( '+' ) );
                // A single-letter name types its lowercase letter, Tab and Enter type '\t' and
                // '\r', and every other key types '\0'. "+Tab" is longer than one letter, so it
                // types '\0'.
                char c = name.Length == 1 ? char.ToLowerInvariant( name[0] ) : key == ConsoleKey.Tab ? '\t' : key == ConsoleKey.Enter ? '\r' : '\0';
                m_context.RootWidget.DispatchKeypress( new ConsoleKeyInfo( c, key, name.StartsWith( '+' ), false, false ) );
                // Queued events run after each key, so the next key acts on the updated layout.
                Screen();
            }
            foreach( char c in text )
            {
                // Text goes in without a redraw between characters. Events run once, at the end.
                m_context.RootWidget.DispatchKeypress( new ConsoleKeyInfo( c, ConsoleKey.NoName, false, false, false ) );
            }
            return Screen();
        }

        private string[] Press( params string[] keys )
        {
            return Press( keys, "" );
        }

        /// <summary>
        /// Joins the chosen columns of each row with a space. Columns 0 and 5 give "job1 Active".
        /// </summary>
        private static string[] Rows( ITableModel model, params int[] columns )
        {
            return Enumerable.Range( 0, model.GetNumRows() ).Select( r => string.Join( " ", columns.Select( c => model.GetData( r, c ) ) ) ).ToArray();
        }

        private JobStorage SubmitJobs( int count )
        {
            UseRepository();
            JobStorage storage = OpenRepository().JobStorage;
            for( int i = 1; i <= count; i++ )
            {
                // Odd jobs belong to alice and even ones to bob, so seven jobs leave three for bob
                // (2, 4, 6). Task 1 of each job is completed.
                Job job = new Job { ID = "id" + i, Name = "job" + i, UserName = i % 2 == 0 ? "bob" : "alice", TaskCount = 2 };
                storage.AddJob( job, new[] { new Task { JobID = job.ID, TaskID = 0, Frames = "1-5" }, new Task { JobID = job.ID, TaskID = 1, Frames = "6-10", Status = TaskStatus.Completed } } );
            }
            storage.StartAutoUpdating( false );
            return storage;
        }

        /// <summary>
        /// Operations are chosen by index, so reordering them changes what these cases test.
        /// </summary>
        [Theory]
        [InlineData( "Render Job", 0, "JOB", true )]
        [InlineData( "Render Job", 1, "job", false )]
        [InlineData( "Render Job", 2, "render job", true )]
        [InlineData( "Render Job", 3, "Job", false )]
        public void StringFilterComparesTextIgnoringCase( string data, int operation, string value, bool expected )
        {
            Assert.Equal( expected, new StringFilterType().Match( data, operation, value ) );
        }

        [Theory]
        [InlineData( "50", 0, "50", true )]
        [InlineData( "50", 1, "50", false )]
        [InlineData( "9", 2, "10", true )]
        [InlineData( "10", 3, "9", false )]
        [InlineData( "50", 5, "50", true )]
        [InlineData( "high", 0, "1", false )]
        public void IntFilterComparesNumbers( string data, int operation, string value, bool expected )
        {
            Assert.Equal( expected, new IntFilterType().Match( data, operation, value ) );
        }

        [Fact]
        public void TableFiltersCombine()
        {
            Func<object, string> text = row => (string)row;
            ITableFilter quick = new QuickTableFilter( text, new HashSet<string> { "alpha", "beta" } );
            ITableFilter startsWithB = new ColumnTableFilter( text, new StringFilterType(), 3, "b" );

            // An And filter with no members matches every row.
            Assert.True( new AndTableFilter( new List<ITableFilter>() ).Match( "anything" ) );
            Assert.Equal( new[] { true, true, false }, new[] { "alpha", "beta", "gamma" }.Select( quick.Match ) );
            // Every member must match, so only "beta" passes both.
            Assert.Equal( new[] { false, true, false }, new[] { "alpha", "beta", "gamma" }.Select( new AndTableFilter( new List<ITableFilter> { quick, startsWithB } ).Match ) );
        }

        [Fact]
        public void JobTableModelFollowsTheStorageSortedByName()
        {
            JobStorage storage = SubmitJobs( 2 );
            using JobTableModel model = new JobTableModel( m_context, storage );
            // Rows are read only after the queued events have run.
            Screen();
            Assert.Equal( "Status", model.GetColumnName( 5 ) );
            Assert.Equal( new[] { "job1 Active", "job2 Active" }, Rows( model, 0, 5 ) );

            storage.AddJob( new Job { ID = "id0", Name = "job0" }, new Task[0] );
            storage.AddJob( new Job { ID = "id2", Name = "job2", Status = JobStatus.Suspended }, new Task[0] );
            // Deleted straight from the database, past the storage. FlushCache must still drop it
            // from the model.
            OpenRepository().DeadlineMongoDB.GetCollection( "Jobs" ).Delete( "id1" );
            storage.FlushCache();
            Screen();
            // id2 was saved again as Suspended. Rows stay sorted by name, so the new job0 comes
            // first.
            Assert.Equal( new[] { "job0 Active", "job2 Suspended" }, Rows( model, 0, 5 ) );

            // Column 5 is Status. Operation 2 ignores case, so "suspended" matches "Suspended".
            model.FilterExpression = new AndTableFilter( new List<ITableFilter> { new ColumnTableFilter( model.Columns[5].Accessor, new StringFilterType(), 2, "suspended" ) } );
            Assert.Equal( 1, model.GetNumRows() );
            // A null filter shows every row again.
            model.FilterExpression = null;
            Assert.Equal( 2, model.GetNumRows() );
        }

        [Fact]
        public void SlaveTableModelShowsEachWorkerWithItsStatus()
        {
            UseRepository();
            SlaveStorage storage = OpenRepository().SlaveStorage;
            storage.SaveSlaveInfo( new SlaveInfo { Name = "render2", Status = SlaveStatus.Rendering } );
            storage.StartAutoUpdating( false );
            using SlaveTableModel model = new SlaveTableModel( m_context, storage );
            // Saved after the model exists, yet it still sorts ahead of render2.
            storage.SaveSlaveInfo( new SlaveInfo { Name = "render1", Status = SlaveStatus.Idle } );
            storage.FlushCache();
            Screen();
            Assert.Equal( new[] { "render1 Idle", "render2 Rendering" }, Rows( model, 0, 1 ) );
        }

        [Fact]
        public void ShutdownStopsARunningMonitorOrSaysThereIsNone()
        {
            UseRepository();
            var none = RunProgram( "deadlinemonitor", "-shutdown" );
            // With no Monitor running, -shutdown still exits with 0.
            Assert.Equal( (0, "No Monitor to shutdown"), (none.Code, none.Output.Trim()) );

            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinemonitor" ), "-test-nogui" ) { RedirectStandardOutput = true };
            using Process monitor = Process.Start( info );
            // ReadLine returns null if the output ends first. StartsWith then throws and fails the
            // test instead of looping forever.
            while( !monitor.StandardOutput.ReadLine().StartsWith( "Scanning" ) )
            {
            }
            Assert.Contains( "Stopping Monitor", RunProgram( "deadlinemonitor", "-shutdown" ).Output );
            Assert.True( monitor.WaitForExit( 10000 ) );
            Assert.Equal( 0, monitor.ExitCode );
        }

        [Fact]
        public void KeysMoveFocusAndSelectionOpenTasksAndFilterRows()
        {
            JobStorage storage = SubmitJobs( 7 );
            using JobTableModel model = new JobTableModel( m_context, storage );
            Size size = new Size( 10, 10 );
            JobTable table = new JobTable( m_context, size, new Point( 0, 0 ), model );
            CollapsibleWidget jobs = new CollapsibleWidget( table, new TableFilterPanel( m_context, size, new Point( 0, 0 ), model ), m_context, size, new Point( 0, 0 ) );
            m_context.RootWidget.AddChild( new TabGroup( new List<Widget> { new Label( "help text", m_context, new Point( 0, 0 ) ), jobs }, new List<string> { "Help", "Jobs" }, m_context, size, new Point( 0, 0 ) ) );

            Assert.Contains( "help text", Screen() );
            string[] screen = Press( "Tab", "N", "Tab" );
            Assert.Equal( " Help  Jobs", screen[0] );
            Assert.StartsWith( "Name                User", screen[1] );
            // Row 0 is the tab bar and row 1 the header, so jobs start on row 3. Only five of the
            // seven fit.
            Assert.Equal( new[] { "job1", "job2", "job3", "job4", "job5" }, screen.Skip( 3 ).Take( 5 ).Select( l => l.Split( ' ' )[0] ) );
            Assert.Contains( "Showing items 1 to 5 of 7.", screen );

            screen = Press( "DownArrow", "PageDown" );
            // PageDown scrolls the five-row window to the end of the seven jobs.
            Assert.Contains( "Showing items 3 to 7 of 7.", screen );
            screen = Press( "DownArrow", "Enter" );
            Assert.StartsWith( " Help  Jobs  Tasks", screen[0] );
            Assert.Contains( "Showing tasks for Job: job4 (id id4)", screen );
            // Task 1 has frames 6-10 and was saved as completed.
            Assert.Contains( "1                   6-10                Completed", screen );
            screen = Press( "Escape" );
            // Closing the task view removes the Tasks tab and shows Help again.
            Assert.Equal( " Help  Jobs", screen[0] );
            Assert.Contains( "help text", screen );

            // Escape clears the selection; it comes back within the rows that the filter leaves.
            screen = Press( "N", "Escape", "F" );
            Assert.Contains( "User: [ ] alice [ ] bob", screen );
            Assert.Contains( "Filter: Name contains", screen );
            screen = Press( "Tab", "Tab", "Enter", "Tab", "Tab", "Tab", "Tab", "Tab", "Enter" );
            Assert.Contains( "User: [ ] alice [x] bob", screen );
            // Only bob's jobs remain: 2, 4 and 6.
            Assert.Equal( 3, model.GetNumRows() );
            screen = Press( "Tab", "Enter" );
            // Unchecking bob shows all seven jobs again.
            Assert.Equal( 7, model.GetNumRows() );
            Assert.Contains( "User: [ ] alice [ ] bob", screen );
            Press( new[] { "+Tab", "+Tab" }, "job7\u001b" );
            Press( "Enter" );
            Assert.Equal( new[] { "job7" }, Rows( model, 0 ) );

            screen = Press( "+Tab", "F" );
            Assert.DoesNotContain( "Filter: Name contains", screen );
            Press( "Tab" );
            // Down and Enter before the next redraw, as a user types them.
            m_context.RootWidget.DispatchKeypress( new ConsoleKeyInfo( '\0', ConsoleKey.DownArrow, false, false, false ) );
            m_context.RootWidget.DispatchKeypress( new ConsoleKeyInfo( '\r', ConsoleKey.Enter, false, false, false ) );
            // job7 is the only row left, so Down and Enter open its tasks.
            Assert.Contains( "Showing tasks for Job: job7 (id id7)", Screen() );
            Press( "Q" );
            Assert.True( m_manager.Quit );
        }
    }
}
