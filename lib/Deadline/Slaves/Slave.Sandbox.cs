/*
 * Runs each task's plugin in a separate sandbox process that the Worker starts when needed and
 * reaches through a loopback port. RenderTaskInSandbox starts the sandbox if none is running,
 * sends it a RenderTask command and reads back the exit code and output. StartSandbox and
 * StopSandbox share m_sandbox and m_sandboxPort with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Deadline.IO;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using FranticX.Collections;
using FranticX.Net;

namespace Deadline.Slaves
{
    /// <summary>
    /// The Worker's sandbox: one deadlinesandbox process, started at the first task and shut down with the Worker,
    /// in which the Worker runs each task's plugin.
    /// </summary>
    public partial class Slave
    {
        private static readonly string SandboxFileName = OperatingSystem.IsWindows() ? "deadlinesandbox.exe" : "deadlinesandbox";

        private Process m_sandbox;
        private int m_sandboxPort;

        /// <summary>
        /// Has the sandbox render the task; returns the plugin's exit code and output.
        /// </summary>
        private int RenderTaskInSandbox( Job job, Task task, out string output )
        {
            if( m_sandbox == null || m_sandbox.HasExited )
            {
                StartSandbox();
            }
            // The command's argument is the job id and task id separated by a space; when sending
            // fails, the first collected exception is wrapped in the IOException.
            if( !RemoteCommandUtils.SendLocalCommandToApplication( m_sandboxPort, RemoteCommandType.RenderTask, job.ID + " " + task.TaskID, out MessageCollection messages, out ExceptionCollection exceptions ) )
            {
                throw new IOException( "The sandbox did not answer: " + exceptions[0].Message, exceptions[0] );
            }
            // The first reply message is the exit code and the rest is the output; for example,
            // replies "0", "a" and "b" give 0 and "a" and "b" on two lines.
            output = string.Join( Environment.NewLine, messages.Skip( 1 ) );
            return int.Parse( messages[0] );
        }

        private void StartSandbox()
        {
            // Any earlier process, running or exited, is shut down and disposed before the fields
            // are replaced.
            StopSandbox();
            // Port 0 has the system assign an unused loopback port; the listener is stopped so the
            // sandbox can bind that port itself.
            TcpListener free = new TcpListener( IPAddress.Loopback, 0 );
            free.Start();
            m_sandboxPort = ( (IPEndPoint)free.LocalEndpoint ).Port;
            free.Stop();

            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( DeadlineClientPath.DeadlineClientBin, SandboxFileName ) );
            foreach( string argument in new[] { "-socket", m_sandboxPort.ToString(), "-repository", DataController.RepositoryStorage.Root } )
            {
                info.ArgumentList.Add( argument );
            }
            m_sandbox = Process.Start( info );
            // Polls every 100 ms until the sandbox is listening on the port, for at most 60
            // seconds.
            for( DateTime until = DateTime.Now.AddSeconds( 60 ); !SocketUtils.IsSocketInUse( m_sandboxPort ); Thread.Sleep( 100 ) )
            {
                if( m_sandbox.HasExited || DateTime.Now > until )
                {
                    throw new IOException( "The sandbox did not start (exit code " + ( m_sandbox.HasExited ? m_sandbox.ExitCode.ToString() : "none" ) + ")." );
                }
            }
        }

        /// <summary>
        /// Asks the sandbox to shut down, and ends it when it does not within 10 seconds.
        /// </summary>
        private void StopSandbox()
        {
            if( m_sandbox == null )
            {
                return;
            }
            if( !m_sandbox.HasExited )
            {
                RemoteCommandUtils.SendLocalCommandToApplication( m_sandboxPort, RemoteCommandType.Shutdown, out _, out _ );
                if( !m_sandbox.WaitForExit( 10000 ) )
                {
                    m_sandbox.Kill();
                }
            }
            // The field is cleared so that the next render starts a new sandbox.
            m_sandbox.Dispose();
            m_sandbox = null;
        }
    }
}
