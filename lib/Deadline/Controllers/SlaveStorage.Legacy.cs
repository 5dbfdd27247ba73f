using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Configuration;
using Deadline.Reports;
using Deadline.Slaves;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The workers' other records: their reports, histories, job states, rendering machines and places in the
    /// start throttle queue. Changes that read and write one record are made under one lock of the process.
    /// </summary>
    public partial class SlaveStorage
    {
        private static readonly object s_lock = new object();

        private MongoGenericStorage<SlaveReportCollection> m_reports;
        private MongoGenericStorage<SlaveJobState> m_jobStates;
        private MongoGenericStorage<LicensedMachineStub> m_renderingStubs;
        private MongoGenericStorage<ThrottleQueueEntry> m_throttleQueue;
        private DeletionRecords m_deletions;

        private void InitializeRecords( MongoDatabase database )
        {
            m_reports = new MongoGenericStorage<SlaveReportCollection>( database, "SlaveReports" );
            m_jobStates = new MongoGenericStorage<SlaveJobState>( database, "SlaveJobStates" );
            m_renderingStubs = new MongoGenericStorage<LicensedMachineStub>( database, "RenderingStubs" );
            m_throttleQueue = new MongoGenericStorage<ThrottleQueueEntry>( database, "SlaveThrottleQueue" );
            m_deletions = new DeletionRecords( database, "DeletedSlaves" );
            History = new HistoryStorage( database, "SlaveHistory" );
        }

        /// <summary>
        /// The workers' histories, by worker name.
        /// </summary>
        public HistoryStorage History { get; private set; }

        public string[] GetSlaveNames()
        {
            return GetSlaveInfos().Select( i => i.Name ).ToArray();
        }

        public bool SlaveExists( string name )
        {
            return GetSlaveInfo( name ) != null;
        }

        public SlaveInfo[] GetSlavesInState( SlaveStatus status )
        {
            return GetSlaveInfos().Where( i => i.Status == status ).ToArray();
        }

        /// <summary>
        /// The workers whose info or settings changed after that time.
        /// </summary>
        public string[] GetSlavesModifiedSince( DateTime time )
        {
            return GetSlaveInfos().Where( i => i.LastUpdate > time ).Select( i => i.Name )
                .Union( m_settings.GetAll().Where( s => s.LastWriteTime > time ).Select( s => s.Name ) ).ToArray();
        }

        public string[] GetSlavesDeletedSince( DateTime time )
        {
            return m_deletions.Since( time );
        }

        /// <summary>
        /// Deletes the worker with all its records.
        /// </summary>
        public void DeleteSlave( string name )
        {
            m_infos.Delete( name );
            m_settings.Delete( name );
            m_reports.Delete( name );
            m_jobStates.Delete( name );
            m_throttleQueue.Delete( name );
            History.Delete( name );
            m_deletions.Add( name );
        }

        /// <summary>
        /// Takes the pools out of every worker's settings.
        /// </summary>
        public void PurgePools( string[] pools )
        {
            PurgeSettings( s => s.Pools, ( s, left ) => s.Pools = left, pools );
        }

        /// <summary>
        /// Takes the groups out of every worker's settings.
        /// </summary>
        public void PurgeGroups( string[] groups )
        {
            PurgeSettings( s => s.Groups, ( s, left ) => s.Groups = left, groups );
        }

        private void PurgeSettings( Func<SlaveSettings, string[]> get, Action<SlaveSettings, string[]> set, string[] names )
        {
            lock( s_lock )
            {
                foreach( SlaveSettings settings in m_settings.GetAll() )
                {
                    string[] left = get( settings ).Where( n => !names.Contains( n, StringComparer.OrdinalIgnoreCase ) ).ToArray();
                    if( left.Length != get( settings ).Length )
                    {
                        set( settings, left );
                        SaveSlaveSettings( settings );
                    }
                }
            }
        }

        /// <summary>
        /// The worker's reports of itself; empty when it has none.
        /// </summary>
        public SlaveReportCollection GetSlaveReports( string name )
        {
            return m_reports.Get( name ) ?? new SlaveReportCollection { ID = name };
        }

        /// <summary>
        /// The names of the workers that have reports.
        /// </summary>
        public string[] GetSlaveReportIds()
        {
            return m_reports.GetAll().Select( r => r.ID ).ToArray();
        }

        public void AddSlaveReport( string name, Report report )
        {
            lock( s_lock )
            {
                SlaveReportCollection reports = GetSlaveReports( name );
                report.ID = string.IsNullOrEmpty( report.ID ) ? Guid.NewGuid().ToString( "N" ) : report.ID;
                report.SlaveName = name;
                reports.Reports.Add( report );
                m_reports.Save( name, reports );
            }
        }

        /// <summary>
        /// Deletes the worker's reports that have these reports' ids.
        /// </summary>
        public void DeleteSlaveReports( string name, IEnumerable<Report> reports )
        {
            lock( s_lock )
            {
                HashSet<string> ids = new HashSet<string>( reports.Select( r => r.ID ) );
                SlaveReportCollection collection = GetSlaveReports( name );
                collection.Reports.RemoveAll( r => ids.Contains( r.ID ) );
                m_reports.Save( name, collection );
            }
        }

        public void DeleteSlaveReportCollection( string name )
        {
            m_reports.Delete( name );
        }

        public void SaveSlaveJobState( SlaveJobState state )
        {
            m_jobStates.Save( state.SlaveID, state );
        }

        /// <summary>
        /// The job tasks that the worker holds, or null.
        /// </summary>
        public SlaveJobState GetSlaveJobState( string name )
        {
            return m_jobStates.Get( name );
        }

        public void DeleteSlaveJobState( string name )
        {
            m_jobStates.Delete( name );
        }

        public LicensedMachineStub[] GetRenderingStubs()
        {
            return m_renderingStubs.GetAll().ToArray();
        }

        /// <summary>
        /// Records that the workers render on the machine.
        /// </summary>
        public void EnsureRenderingStub( string machineName, string[] slaveNames, bool isUBL )
        {
            lock( s_lock )
            {
                LicensedMachineStub stub = m_renderingStubs.Get( machineName ) ?? new LicensedMachineStub { MachineName = machineName };
                stub.SlaveNames = stub.SlaveNames.Union( slaveNames ).ToArray();
                stub.IsUBL = isUBL;
                m_renderingStubs.Save( machineName, stub );
            }
        }

        /// <summary>
        /// Records that the workers no longer render on the machine; the machine no longer renders once none does.
        /// </summary>
        public void ReturnRenderingStub( string machineName, string[] slaveNames )
        {
            lock( s_lock )
            {
                LicensedMachineStub stub = m_renderingStubs.Get( machineName );
                if( stub != null )
                {
                    stub.SlaveNames = stub.SlaveNames.Except( slaveNames ).ToArray();
                    if( stub.SlaveNames.Length == 0 )
                    {
                        m_renderingStubs.Delete( machineName );
                    }
                    else
                    {
                        m_renderingStubs.Save( machineName, stub );
                    }
                }
            }
        }

        /// <summary>
        /// Puts the worker in the start throttle queue (or refreshes its place there). True when it may start: it is
        /// among the first ThrottleQueueLimit in the queue, by the time they entered.
        /// </summary>
        public bool RequestStartFromThrottleQueue( string name, DeadlineNetworkSettings settings )
        {
            lock( s_lock )
            {
                ThrottleQueueEntry entry = m_throttleQueue.Get( name ) ?? new ThrottleQueueEntry { SlaveName = name, EnterTime = DateTime.Now };
                entry.LastUpdate = DateTime.Now;
                m_throttleQueue.Save( name, entry );
                return settings.ThrottleQueueLimit <= 0 || m_throttleQueue.GetAll().OrderBy( e => e.EnterTime )
                    .Take( settings.ThrottleQueueLimit ).Any( e => e.SlaveName == name );
            }
        }

        /// <summary>
        /// Keeps the worker's place in the start throttle queue from timing out; false when it has none.
        /// </summary>
        public bool UpdateSlaveInThrottleQueue( string name )
        {
            lock( s_lock )
            {
                ThrottleQueueEntry entry = m_throttleQueue.Get( name );
                if( entry != null )
                {
                    entry.LastUpdate = DateTime.Now;
                    m_throttleQueue.Save( name, entry );
                }
                return entry != null;
            }
        }

        public bool RemoveSlaveFromThrottleQueue( string name )
        {
            lock( s_lock )
            {
                return m_throttleQueue.Delete( name );
            }
        }

        /// <summary>
        /// Takes out of the start throttle queue the workers whose place was not updated for ThrottleQueueTimeout.
        /// </summary>
        public void PurgeTimedOutThrottleQueueSlaves( DeadlineNetworkSettings settings )
        {
            lock( s_lock )
            {
                DateTime oldest = DateTime.Now.AddSeconds( -settings.ThrottleQueueTimeout );
                foreach( ThrottleQueueEntry entry in m_throttleQueue.GetAll().Where( e => e.LastUpdate < oldest ) )
                {
                    m_throttleQueue.Delete( entry.SlaveName );
                }
            }
        }
    }
}
