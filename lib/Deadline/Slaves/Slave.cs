using System;
using System.Linq;
using System.Threading;

using Deadline.Configuration;
using Deadline.Configuration.Plugins;
using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using Deadline.Reports;
using FranticX.Diagnostics;
using FranticX.Threading;
using FranticX.Utils;

namespace Deadline.Slaves
{
    /// <summary>
    /// The Worker: it takes the queued tasks of the jobs it may render, renders them with the job's plugin, and
    /// answers the commands sent to its listener (Shutdown, SetLastTaskAction).
    /// </summary>
    public partial class Slave
    {
        /// <summary>
        /// This one interval is the idle wait, the rendering heartbeat's period and how stale the
        /// idle report may grow.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds( 2 );

        private readonly SlaveManager m_manager;
        private readonly string m_configName;
        private readonly SlaveInfo m_info;
        private readonly DateTime m_startTime = DateTime.Now;
        /// <summary>
        /// RequestShutdown and SetLastTaskAction set this to end an idle wait early.
        /// </summary>
        private readonly ManualResetEventSlim m_wake = new ManualResetEventSlim( false );
        private RemoteCommandListener m_listener;
        private Thread m_renderThread;
        private Timer m_heartbeat;

        public Slave( SlaveManager manager, string slaveName, string configName )
        {
            m_manager = manager;
            m_configName = configName;
            m_info = new SlaveInfo { Name = slaveName, MachineName = Environment.MachineName, CPUs = Environment.ProcessorCount, OS = System.Runtime.InteropServices.RuntimeInformation.OSDescription, Version = DeadlineConfig.ShortVersionText };
        }

        public string SlaveName => m_info.Name;

        public WorkerThreadMode Mode { get; private set; } = WorkerThreadMode.NeedsInitializing;

        public DataController DataController => m_manager.DataController;

        public string SlaveLastMessage
        {
            get => m_info.LastMessage;
            set => m_info.LastMessage = value;
        }

        public SlaveStatus Status
        {
            get => m_info.Status;
            set => m_info.Status = value;
        }

        /// <summary>
        /// Nothing on this machine measures temperatures, so the Worker never stops for one.
        /// </summary>
        public bool ShutdownDueToTemperature => false;

        public bool ShutdownRequested { get; private set; }

        public Job CurrentJob { get; private set; }

        public DeadlinePlugin CurrentPlugin { get; private set; }

        /// <summary>
        /// Starts the command listener (recording its port and this process in the client settings) and the
        /// render thread.
        /// </summary>
        public void Initialize()
        {
            // The port actually bound is written back, so whatever reads the client settings finds
            // the port really in use.
            m_listener = new RemoteCommandListener( DeadlineConfig.GetSlaveListeningPort( m_configName ), HandleCommand );
            DeadlineConfig.SetSlaveListeningPort( m_configName, m_listener.Port );
            DeadlineConfig.SetSlaveProcessID( m_configName, Environment.ProcessId );
            Trace2.WriteLine( "Worker '" + SlaveName + "' listening for commands on port " + m_listener.Port );

            // Idle is stored before the render thread starts, so the first stored state is not
            // stale.
            Status = SlaveStatus.Idle;
            ReportSlaveInfo( true, false );
            // As a background thread it does not keep the process alive. Shutdown joins it
            // instead.
            m_renderThread = new Thread( RenderLoop ) { Name = "SlaveRenderThread", IsBackground = true };
            m_renderThread.Start();
            // While a task renders, the info is still brought up to date, so that the Pulse does not take the Worker for stalled.
            m_heartbeat = new Timer( _ => { if( Status == SlaveStatus.Rendering ) ReportSlaveInfo( false, false ); }, null, PollInterval, PollInterval );
            // This comes after the thread starts, so the mode becomes Started.
            UpdateMode();
        }

        public void UpdateMode()
        {
            // The mode is NeedsInitializing before Initialize, Started until a shutdown is asked
            // for, NeedToExit while the render thread finishes and WorkerShutdown after.
            if( m_renderThread == null )
            {
                Mode = WorkerThreadMode.NeedsInitializing;
            }
            else if( !ShutdownRequested )
            {
                Mode = WorkerThreadMode.Started;
            }
            else
            {
                Mode = m_renderThread.IsAlive ? WorkerThreadMode.NeedToExit : WorkerThreadMode.WorkerShutdown;
            }
        }

        public void RequestShutdown()
        {
            ShutdownRequested = true;
            // Waking the loop lets it see the flag now rather than after the rest of PollInterval.
            m_wake.Set();
        }

        /// <summary>
        /// Stops taking tasks and waits for the current one to finish.
        /// </summary>
        public void Shutdown()
        {
            RequestShutdown();
            // This is null before Initialize, in which case there is nothing to wait for.
            m_renderThread?.Join();
            StopSandbox();
            UpdateMode();
        }

        /// <summary>
        /// Healthy while the render thread runs (or has stopped because a shutdown was asked for).
        /// </summary>
        public bool IsSlaveHealthy( out string reason )
        {
            reason = m_renderThread != null && !m_renderThread.IsAlive && !ShutdownRequested ? "the render thread has stopped" : null;
            return reason == null;
        }

        public void ReportSlaveInfo( bool unused1, bool unused2 )
        {
            // LastUpdate is stamped even without a DataController. RenderNextTask reads it to
            // decide when idle must be stored again.
            m_info.LastUpdate = DateTime.Now;
            DataController?.SlaveStorage.SaveSlaveInfo( m_info );
        }

        public void ReportSlaveStatistics( bool unused )
        {
            m_info.RunningTime = DateTime.Now - m_startTime;
            ReportSlaveInfo( false, false );
        }

        public void CloseListeningThreads()
        {
            m_listener?.Dispose();
        }

        private string HandleCommand( RemoteCommandType command, string data )
        {
            switch( command )
            {
                case RemoteCommandType.Shutdown:
                    Trace2.WriteLine( "Worker '" + SlaveName + "' was asked to shut down" );
                    RequestShutdown();
                    return "Worker '" + SlaveName + "' is shutting down";
                // Data that is not an action name, case ignored, falls to default and answers
                // "Unknown command".
                case RemoteCommandType.SetLastTaskAction when Enum.TryParse( data, true, out SlaveOnLastTaskComplete action ):
                    m_lastTaskAction = action;
                    // Waking the loop makes it check the new action now.
                    m_wake.Set();
                    Trace2.WriteLine( "Worker '" + SlaveName + "' will " + action + " after its current task" );
                    return "Worker '" + SlaveName + "' will " + action + " after its current task";
                default:
                    return "Unknown command: " + command + " " + data;
            }
        }

        private void RenderLoop()
        {
            while( !ShutdownRequested )
            {
                // This is checked before each task, so any action but Continue lets the current
                // task finish and then ends the loop.
                if( SlaveOnLastTaskComplete != SlaveOnLastTaskComplete.Continue )
                {
                    Trace2.WriteLine( "Worker '" + SlaveName + "' stops after its task (" + SlaveOnLastTaskComplete + ")" );
                    // Ending the loop through RequestShutdown keeps Mode and IsSlaveHealthy
                    // treating the stop as asked for.
                    RequestShutdown();
                    break;
                }

                bool rendered = false;
                try
                {
                    rendered = RenderNextTask();
                }
                catch( Exception e )
                {
                    // A failure counts as nothing rendered, so the loop waits before trying again
                    // instead of spinning.
                    Trace2.WriteLine( "The Worker could not take or finish a task: " + ExceptionUtils.ToString( e ) );
                }

                if( !rendered )
                {
                    // Reset after the wait so that the next idle wait blocks again.
                    m_wake.Wait( PollInterval );
                    m_wake.Reset();
                }
            }
        }

        /// <summary>
        /// Takes the next task that this Worker may render (DataController.TakeNextTask) and renders it, then gives back
        /// the job's machine-limit stub, if it took one. False when no task waits.
        /// </summary>
        public bool RenderNextTask()
        {
            // Settings are read fresh for every task, so changes apply from the next one. Job is
            // used only when a task comes back.
            Task task = DataController.TakeNextTask( DataController.SlaveStorage.GetSlaveSettings( SlaveName ), out Job job );
            if( task != null )
            {
                RenderTask( job, task );
                // Only a job with a machine limit returns a stub.
                if( job.MachineLimit > 0 )
                {
                    DataController.LimitGroupStorage.ReturnStub( job.ID, SlaveName );
                }
                return true;
            }

            // Idle is stored on a change of status, or once the last report is older than
            // PollInterval, so LastUpdate stays fresh while idle.
            if( Status != SlaveStatus.Idle || DateTime.Now - m_info.LastUpdate > PollInterval )
            {
                Status = SlaveStatus.Idle;
                ReportSlaveInfo( false, false );
            }
            return false;
        }

        /// <summary>
        /// Renders the task with the job's plugin, stores its output as the task's report (an error report when
        /// it failed) and brings the task and the job up to date.
        /// </summary>
        private void RenderTask( Job job, Task task )
        {
            JobStorage jobs = DataController.JobStorage;
            // MinValue means the job has not started, so its first task's start becomes the job's
            // start.
            if( job.StartedDateTime == DateTime.MinValue )
            {
                job.StartedDateTime = task.StartDateTime;
                jobs.SaveJob( job );
            }

            // The rendering state is stored before the render, so it shows for the whole task.
            CurrentJob = job;
            Status = SlaveStatus.Rendering;
            m_info.CurrentJobID = job.ID;
            m_info.CurrentJobName = job.Name;
            m_info.CurrentTaskID = task.TaskID.ToString();
            SlaveLastMessage = "Rendering task " + task.TaskID + " (frames " + task.Frames + ") of job \"" + job.Name + "\"";
            ReportSlaveInfo( false, false );
            Trace2.WriteLine( SlaveLastMessage );

            int exitCode;
            string output;
            try
            {
                // Creating the plugin is inside the try, so a plugin that cannot load gives a
                // failed task with exit code -1.
                CurrentPlugin = new DeadlinePlugin( job.PluginName );
                exitCode = RenderTaskInSandbox( job, task, out output );
            }
            catch( Exception e )
            {
                exitCode = -1;
                output = ExceptionUtils.ToString( e );
            }

            // Only exit code 0 counts as success.
            bool succeeded = exitCode == 0;
            // This is set before the report, whose RenderTime is completion minus start.
            task.CompletedDateTime = DateTime.Now;
            jobs.AddReport( new Report
            {
                Type = succeeded ? ReportType.LogReport : ReportType.ErrorReport,
                JobID = job.ID,
                TaskID = task.TaskID,
                SlaveName = SlaveName,
                PluginName = job.PluginName,
                RenderTime = task.CompletedDateTime - task.StartDateTime,
                Text = succeeded ? output : output + Environment.NewLine + "Exit code: " + exitCode,
            } );
            task.Status = succeeded ? TaskStatus.Completed : TaskStatus.Failed;
            // Errors counts this task's failures across attempts.
            task.Errors += succeeded ? 0 : 1;
            jobs.SaveTask( task );
            // This runs after SaveTask, so the task's new status is stored before the job's
            // progress is brought up to date.
            jobs.UpdateJobProgress( job.ID );

            Trace2.WriteLine( "Task " + task.TaskID + " of job \"" + job.Name + "\" " + ( succeeded ? "completed" : "failed with exit code " + exitCode ) );
            m_info.CompletedTasks += succeeded ? 1 : 0;
            m_info.FailedTasks += succeeded ? 0 : 1;
            // Clears all three fields to empty strings, not null.
            m_info.CurrentJobID = m_info.CurrentJobName = m_info.CurrentTaskID = "";
            CurrentJob = null;
            CurrentPlugin = null;
            Status = SlaveStatus.Idle;
            SlaveLastMessage = "Finished task " + task.TaskID + " of job \"" + job.Name + "\"";
            ReportSlaveInfo( false, false );
        }
    }
}
