using System;
using System.Linq;

using Deadline.Applications;
using Deadline.Cloud;
using Deadline.Configuration;
using Deadline.Configuration.Plugins;
using Deadline.Controllers;
using Deadline.Jobs;
using Deadline.RemoteCommands;
using Deadline.Reports;
using Deadline.Scripting;
using FranticX.Diagnostics;
using FranticX.Threading;

namespace Deadline.Balancer
{
    public enum BalancerStatus
    {
        Unknown,
        Running,
        Stopping
    }

    public partial class BalancerInfo
    {
        public string Host { get; set; } = "";

        public BalancerStatus Status { get; set; }
    }

    /// <summary>
    /// The Balancer: it reports itself every cycle and, while it is the primary, runs as many cloud instances for each
    /// group mapping of each cloud region as the group has unfinished tasks, up to the mapping's maximum, starting and
    /// stopping them through the region's cloud plugin. It answers BalancerStop on its listening port.
    /// </summary>
    public class Balancer : RepositoryDaemon
    {
        private const int MaximumHistoryEntries = 1000;

        private readonly BalancerInfo m_info;
        private BalancerSettings m_settings;

        /// <summary>
        /// Starts listening for commands, recording the port and this process in the client settings.
        /// </summary>
        public Balancer( BalancerManager manager ) : base( manager, DeadlineConfig.GetBalancerListeningPort(), RemoteCommandType.BalancerStop, WorkerThreadMode.MODE_INIT )
        {
            m_info = new BalancerInfo { Name = Name, Host = Environment.MachineName, Status = BalancerStatus.Running };
            DeadlineConfig.SetBalancerListeningPort( ListeningPort );
            DeadlineConfig.SetBalancerProcessID( Environment.ProcessId );
        }

        public string BalancerName => Name;

        public BalancerStatus Status
        {
            get => m_info.Status;
            set => m_info.Status = value;
        }

        /// <summary>
        /// Records the Balancer in the repository: its info, and its settings when it has none.
        /// </summary>
        public override void Register()
        {
            if( DataController.BalancerStorage.GetBalancerSettings( BalancerName ) == null )
            {
                DataController.BalancerStorage.SaveBalancerSettings( new BalancerSettings { Name = BalancerName } );
            }
            ReportBalancerInfo();
        }

        /// <summary>
        /// Lets the next cycle read the Balancer's settings anew.
        /// </summary>
        public void InvalidateBalancerSettings()
        {
            m_settings = null;
        }

        /// <summary>
        /// Reports the Balancer and, while it is the primary, balances the cloud regions; the settings are read anew
        /// each cycle.
        /// </summary>
        public override void RunCycle()
        {
            ReportBalancerInfo();
            m_settings ??= DataController.BalancerStorage.GetBalancerSettings( BalancerName );
            if( m_settings?.PrimaryBalancer == true )
            {
                BalanceRegions();
            }
            InvalidateBalancerSettings();
        }

        public override void Shutdown()
        {
            base.Shutdown();
            Status = BalancerStatus.Stopping;
            ReportBalancerInfo();
        }

        public void ReportBalancerInfo()
        {
            DataController?.BalancerStorage.Infos.Save( new[] { m_info } );
        }

        /// <summary>
        /// How many instances the mapping's group needs: its active jobs' queued and rendering tasks, at most the
        /// mapping's maximum.
        /// </summary>
        public int GetTargetInstances( GroupMapping mapping )
        {
            JobStorage jobs = DataController.JobStorage;
            int tasks = jobs.GetJobs().Where( j => j.Status == JobStatus.Active && string.Equals( j.JobGroup, mapping.Group, StringComparison.OrdinalIgnoreCase ) )
                .Sum( j => jobs.GetJobTasks( j.ID ).Count( t => t.Status == TaskStatus.Queued || t.Status == TaskStatus.Rendering ) );
            return Math.Min( tasks, mapping.MaximumInstances );
        }

        /// <summary>
        /// Starts instances of each mapping until its running ones reach the target, or stops those above it.
        /// </summary>
        private void BalanceRegions()
        {
            CloudStorage clouds = DataController.CloudStorage;
            foreach( CloudRegion region in clouds.Regions.GetAll() )
            {
                foreach( GroupMapping mapping in region.GroupMappings )
                {
                    mapping.CloudID = region.ID;
                    string[] running = clouds.GetCloudInstancesByMapping( mapping ).Where( i => i.Status == InstanceStatus.Pending || i.Status == InstanceStatus.Running ).Select( i => i.ID ).ToArray();
                    int target = GetTargetInstances( mapping );
                    if( running.Length < target )
                    {
                        SaveInstances( region, mapping, CallCloudPlugin( region, "StartInstances", region.ID, target - running.Length ) );
                    }
                    else if( running.Length > target )
                    {
                        SaveInstances( region, mapping, CallCloudPlugin( region, "StopInstances", region.ID, running.Skip( target ).ToArray() ) );
                    }
                }
            }
        }

        /// <summary>
        /// Calls the function of the region's cloud plugin; it returns the instances it started or stopped, each as
        /// its id, host name and status.
        /// </summary>
        private object[] CallCloudPlugin( CloudRegion region, string function, params object[] args )
        {
            PluginManager.GetInstance().GetPlugin( DataController.RepositoryStorage.Root, region.PluginName );
            return (object[])DeadlineScriptManager.GetInstance().CallFunction( region.PluginName, function, args );
        }

        private void SaveInstances( CloudRegion region, GroupMapping mapping, object[] records )
        {
            CloudInstance[] instances = records.Cast<object[]>().Select( r => new CloudInstance
            {
                ID = (string)r[0],
                HostName = (string)r[1],
                Status = Enum.Parse<InstanceStatus>( (string)r[2] ),
                CloudID = region.ID,
                Group = mapping.Group,
            } ).ToArray();
            DataController.CloudStorage.Instances.Save( instances );
            HistoryEntry[] entries = instances.Select( i => new HistoryEntry { Entry = "Region '" + region.Name + "', group '" + i.Group + "': instance " + i.ID + " (" + i.HostName + ") " + i.Status } ).ToArray();
            Array.ForEach( entries, e => Trace2.WriteLine( e.Entry ) );
            DataController.BalancerStorage.AddHistoryEntries( BalancerName, entries, MaximumHistoryEntries );
        }
    }
}
