using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Deadline.IO;
using FranticX.Diagnostics;
using MachinePower;

namespace Deadline.Slaves
{
    public partial class Slave
    {
        private SlaveOnLastTaskComplete m_lastTaskAction = SlaveOnLastTaskComplete.Continue;

        /// <summary>
        /// What the Worker does once it stops. The ...AfterTask forms, like every action that -aftertask sends (the
        /// SetLastTaskAction command), wait for the current task: the render loop stops before it takes the next one.
        /// The others request the shutdown at once.
        /// </summary>
        public SlaveOnLastTaskComplete SlaveOnLastTaskComplete
        {
            get => m_lastTaskAction;
            set
            {
                m_lastTaskAction = value;
                if( value != SlaveOnLastTaskComplete.Continue && !value.ToString().EndsWith( "AfterTask" ) )
                {
                    RequestShutdown();
                }
                m_wake.Set();
            }
        }

        /// <summary>
        /// Carries out the action once the Worker has stopped. A restart starts a new Worker process with this one's
        /// arguments as this process exits (its listener closed and its last message written, so the new one takes
        /// the same name); a machine action asks the machine to power off, restart or suspend.
        /// </summary>
        public void CarryOutLastTaskAction()
        {
            switch( m_lastTaskAction )
            {
                case SlaveOnLastTaskComplete.RestartSlave:
                case SlaveOnLastTaskComplete.RestartSlaveAfterTask:
                    Trace2.WriteLine( "Worker '" + SlaveName + "' starts a new Worker process as it exits" );
                    string program = Path.Combine( DeadlineClientPath.DeadlineClientBin, OperatingSystem.IsWindows() ? "deadlineworker.exe" : "deadlineworker" );
                    AppDomain.CurrentDomain.ProcessExit += ( sender, e ) => Process.Start( program, Environment.GetCommandLineArgs().Skip( 1 ) );
                    break;
                case SlaveOnLastTaskComplete.ShutdownMachine:
                case SlaveOnLastTaskComplete.ShutdownMachineAfterTask:
                case SlaveOnLastTaskComplete.IdleShutdown:
                case SlaveOnLastTaskComplete.ShutdownMachineAutoscalingWorkerScalingIn:
                    RequestPowerAction( "Shutdown" );
                    break;
                case SlaveOnLastTaskComplete.RestartMachine:
                case SlaveOnLastTaskComplete.RestartMachineAfterTask:
                case SlaveOnLastTaskComplete.MachineRestart:
                    RequestPowerAction( "Restart" );
                    break;
                case SlaveOnLastTaskComplete.MachineSuspend:
                case SlaveOnLastTaskComplete.IdleSuspend:
                    RequestPowerAction( "Suspend" );
                    break;
            }
        }

        private void RequestPowerAction( string action )
        {
            Trace2.WriteLine( "Worker '" + SlaveName + "' asks machine " + m_info.MachineName + " to " + action );
            PowerActions.Request( action, m_info.MachineName );
        }
    }
}
