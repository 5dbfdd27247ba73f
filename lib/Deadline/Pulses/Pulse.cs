using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.PowerMgmt;
using Deadline.RemoteCommands;
using Deadline.Reports;
using Deadline.Slaves;
using FranticX.Diagnostics;
using FranticX.Net;
using FranticX.Threading;

namespace Deadline.Pulses
{
    public enum PulseStatus
    {
        Unknown,
        Running,
        Yielding
    }

    public partial class PulseInfo
    {
        public string Host { get; set; } = "";

        public PulseStatus Status { get; set; }
    }

    /// <summary>
    /// The Pulse: it reports itself every cycle and, while it is the primary, does the farm's housekeeping, each piece
    /// under its repository-wide lock: repository repair (stalled workers), house cleaning (purges) and power management
    /// (idle shutdown). It answers ShutdownLocalPulse on its local listening port.
    /// </summary>
    public class Pulse : RepositoryDaemon
    {
        public const string PowerManagementLock = "PowerManagement";
        private const int MaximumHistoryEntries = 1000;

        private readonly PulseInfo m_info;
        private readonly Dictionary<string, DateTime> m_idleSince = new Dictionary<string, DateTime>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Starts listening for commands, recording the port and this process in the client settings.
        /// </summary>
        public Pulse( PulseManager manager ) : base( manager, DeadlineConfig.GetPulseLocalListeningPort(), RemoteCommandType.ShutdownLocalPulse, WorkerThreadMode.Error )
        {
            m_info = new PulseInfo { Name = Name, Host = Environment.MachineName, Status = PulseStatus.Running };
            DeadlineConfig.SetPulseLocalListeningPort( ListeningPort );
            DeadlineConfig.SetPulseProcessID( Environment.ProcessId );
        }

        public string PulseName => Name;

        public PulseStatus Status
        {
            get => m_info.Status;
            set => m_info.Status = value;
        }

        /// <summary>
        /// Records the Pulse in the repository: its info, and its settings when it has none.
        /// </summary>
        public override void Register()
        {
            if( DataController.PulseStorage.GetPulseSettings( PulseName ) == null )
            {
                DataController.PulseStorage.SavePulseSettings( new PulseSettings { Name = PulseName } );
            }
            ReportPulseInfo();
        }

        /// <summary>
        /// Reports the Pulse and, while it is the primary, does the housekeeping.
        /// </summary>
        public override void RunCycle()
        {
            ReportPulseInfo();
            if( DataController.PulseStorage.GetPulseSettings( PulseName )?.PrimaryPulse == true )
            {
                RunUnderLock( SettingsStorage.RepositoryRepairLock, RepairStalledSlaves );
                RunUnderLock( SettingsStorage.HouseCleaningLock, () => DataController.JobStorage.PurgeDeletedJobs(), DataController.RemoteCommandStorage.PurgeExpiredRemoteCommands,
                    () => DataController.SlaveStorage.PurgeTimedOutThrottleQueueSlaves( DataController.SettingsStorage.GetRecentNetworkSettings() ) );
                RunUnderLock( PowerManagementLock, ShutDownIdleSlaves );
            }
        }

        public void ReportPulseInfo()
        {
            DataController?.PulseStorage.Infos.Save( new[] { m_info } );
        }

        /// <summary>
        /// Runs the steps while this Pulse holds the lock (none when another machine keeps it), with a heartbeat after
        /// each step.
        /// </summary>
        private void RunUnderLock( string lockName, params Action[] steps )
        {
            SettingsStorage settings = DataController.SettingsStorage;
            if( !settings.StartLock( lockName, PulseName ) )
            {
                return;
            }
            try
            {
                foreach( Action step in steps )
                {
                    step();
                    settings.SetLockHeartBeat( lockName, PulseName );
                }
            }
            finally
            {
                settings.FinishLock( lockName, PulseName, true );
            }
        }

        /// <summary>
        /// Marks Stalled each running worker whose info is older than the network settings' StalledSlaveTimeout, and
        /// requeues the tasks it was rendering, with a requeue report on their job, giving back its stub of their job's
        /// machine limit.
        /// </summary>
        private void RepairStalledSlaves()
        {
            DateTime oldest = DateTime.Now.AddMinutes( -DataController.SettingsStorage.GetRecentNetworkSettings().StalledSlaveTimeout );
            JobStorage jobs = DataController.JobStorage;
            foreach( SlaveInfo info in DataController.SlaveStorage.GetSlaveInfos().Where( i => ( i.Status == SlaveStatus.Idle || i.Status == SlaveStatus.Rendering ) && i.LastUpdate < oldest ) )
            {
                Trace2.WriteLine( "Worker '" + info.Name + "' has not updated since " + info.LastUpdate + ": marking it Stalled" );
                info.Status = SlaveStatus.Stalled;
                info.LastMessage = "Marked Stalled by Pulse '" + PulseName + "': no update since " + info.LastUpdate;
                DataController.SlaveStorage.SaveSlaveInfo( info );
                foreach( Task task in jobs.GetJobs().SelectMany( j => jobs.GetJobTasks( j.ID ) ).Where( t => t.Status == TaskStatus.Rendering && t.SlaveName == info.Name ).ToArray() )
                {
                    jobs.ChangeTaskStatus( task.JobID, task.TaskID, TaskStatus.Queued, null );
                    jobs.AddReport( new Report { Type = ReportType.RequeueReport, JobID = task.JobID, TaskID = task.TaskID, SlaveName = info.Name, Text = "Task requeued because Worker '" + info.Name + "' stalled" } );
                    DataController.LimitGroupStorage.ReturnStub( task.JobID, info.Name );
                }
            }
        }

        /// <summary>
        /// Sends IdleShutdown, as "-aftertask" does, to each worker on this machine that has been idle, to this Pulse's
        /// knowledge, for longer than an idle shutdown rule of one of its groups allows; notes it in the power management
        /// history.
        /// </summary>
        private void ShutDownIdleSlaves()
        {
            List<IdleShutdownRule> rules = DataController.SettingsStorage.GetPowerManagementOptions().IdleShutdownRules;
            foreach( SlaveInfo info in DataController.SlaveStorage.GetSlaveInfos() )
            {
                if( info.Status != SlaveStatus.Idle )
                {
                    m_idleSince.Remove( info.Name );
                    continue;
                }
                m_idleSince.TryAdd( info.Name, DateTime.Now );
                TimeSpan idle = DateTime.Now - m_idleSince[info.Name];
                string[] groups = DataController.SlaveStorage.GetSlaveSettings( info.Name ).Groups;
                IdleShutdownRule rule = rules.FirstOrDefault( r => groups.Contains( r.Group, StringComparer.OrdinalIgnoreCase ) && idle >= TimeSpan.FromMinutes( r.IdleMinutes ) );
                string config = DeadlineConfig.GetSlaveConfigNames().FirstOrDefault( c => string.Equals( DeadlineConfig.GetSlaveNameFromConfigName( c ), info.Name, StringComparison.OrdinalIgnoreCase ) );
                int port = config == null ? 0 : DeadlineConfig.GetSlaveListeningPort( config );
                if( rule != null && SocketUtils.IsSocketInUse( port )
                    && RemoteCommandUtils.SendLocalCommandToApplication( port, RemoteCommandType.SetLastTaskAction, SlaveOnLastTaskComplete.IdleShutdown.ToString(), out _, out _ ) )
                {
                    string entry = "Idle Shutdown: Worker '" + info.Name + "' of group '" + rule.Group + "' was idle for " + (int)idle.TotalMinutes + " minutes";
                    Trace2.WriteLine( entry );
                    DataController.SettingsStorage.HistoryStorage.AddHistoryEntries( SettingsStorage.PowerManagementHistoryID, new[] { new HistoryEntry { Entry = entry } }, MaximumHistoryEntries );
                    m_idleSince.Remove( info.Name );
                }
            }
        }
    }
}
