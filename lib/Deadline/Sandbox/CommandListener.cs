using System;
using System.IO;
using System.Linq;
using System.Threading;

using Deadline.Applications;
using Deadline.Configuration.Plugins;
using Deadline.Controllers;
using Deadline.IO;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using FranticX.Diagnostics;
using FranticX.Management;
using FranticX.Utils;

namespace Deadline.Sandbox
{
    /// <summary>
    /// The sandbox's listener for its owner's commands, one line each on this machine's port (RemoteCommandListener):
    /// "RenderTask &lt;job id&gt; &lt;task id&gt;" runs the job's plugin for the task and answers its exit code, then
    /// its output; "Shutdown", or a termination signal, ends the sandbox. The constructor returns once it has ended.
    /// </summary>
    public class CommandListener
    {
        private readonly ManualResetEventSlim m_shutdown = new ManualResetEventSlim( false );

        public CommandListener( int port, bool isService )
        {
            ComputerSystem.SetupTerminationHandlers( ( sender, args ) => m_shutdown.Set() );
            using( RemoteCommandListener listener = new RemoteCommandListener( port, HandleCommand ) )
            {
                Trace2.WriteLine( "Sandbox listening for commands on port " + listener.Port );
                m_shutdown.Wait();
            }
        }

        private string HandleCommand( RemoteCommandType command, string data )
        {
            switch( command )
            {
                case RemoteCommandType.RenderTask:
                    return RenderTask( data );
                case RemoteCommandType.Shutdown:
                    m_shutdown.Set();
                    return "Sandbox shutting down";
                default:
                    return "Unknown command: " + command + " " + data;
            }
        }

        /// <summary>
        /// Renders the task with its job's plugin from the repository, or through the Remote Connection Server (the
        /// plugin is then copied to the client's temp folder); an error is answered as exit code -1 and its text.
        /// </summary>
        private static string RenderTask( string data )
        {
            int exitCode;
            string output;
            try
            {
                SandboxManager manager = (SandboxManager)DeadlineApplicationManager.GetBaseInstance();
                string[] ids = data.Split( ' ' );
                Job job;
                Task task;
                string root;
                if( manager.RemoteConnection != null )
                {
                    job = manager.RemoteConnection.Get<Job>( "db/jobs/" + ids[0] ) ?? throw new ArgumentException( "No job \"" + ids[0] + "\"." );
                    task = manager.RemoteConnection.Get<Task>( "db/jobs/" + job.ID + "/task/" + ids[1] ) ?? throw new ArgumentException( "No task " + ids[1] + "." );
                    root = Path.Combine( DeadlineClientPath.DeadlineClientTemp, "repository" );
                    manager.RemoteConnection.CopyFile( "plugins/" + job.PluginName + "/" + job.PluginName + ".py", root );
                }
                else
                {
                    DataController dataController = manager.DataController
                        ?? throw new InvalidOperationException( "The sandbox is standalone: it has no repository to read the job from." );
                    job = dataController.JobStorage.GetJob( ids[0] ) ?? throw new ArgumentException( "No job \"" + ids[0] + "\"." );
                    task = dataController.JobStorage.GetJobTasks( job.ID ).Single( t => t.TaskID.ToString() == ids[1] );
                    root = dataController.RepositoryStorage.Root;
                }
                exitCode = PluginManager.GetInstance().GetPlugin( root, job.PluginName ).RenderTask( job, task, out output );
            }
            catch( Exception e )
            {
                exitCode = -1;
                output = ExceptionUtils.ToString( e );
            }
            return exitCode + Environment.NewLine + output;
        }
    }
}
