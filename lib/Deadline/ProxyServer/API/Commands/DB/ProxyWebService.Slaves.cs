using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Controllers;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.SlaveModels;
using Deadline.Reports;
using Deadline.Slaves;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/slaves: the workers' own records in the SlaveStorage. A worker is known by its name, which is also its ID.
    /// Where names are posted, none (null) means every worker.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// Read through DataController on every access, so each call uses whichever storage it
        /// holds at that moment.
        /// </summary>
        private static SlaveStorage SlaveStorage => DataController.SlaveStorage;

        public bool PurgeTimedOutThrottleQueueSlaves()
        {
            SlaveStorage.PurgeTimedOutThrottleQueueSlaves( DataController.SettingsStorage.GetRecentNetworkSettings() );
            return true;
        }

        public DataBatch<LicensedMachineStub> GetLicensedMachineStubs( string transactionID )
        {
            return Batch( SlaveStorage.GetRenderingStubs(), transactionID );
        }

        public int SlavesInState( SlaveStatus status )
        {
            return SlaveStorage.GetSlavesInState( status ).Length;
        }

        public DataBatch<string> GetSlaveNames( bool invalidateCache, string transactionID )
        {
            return Batch( SlaveStorage.GetSlaveNames(), transactionID );
        }

        public DataBatch<SlaveInfo> GetSlaveInfos( string[] slaveNames, string fields, bool invalidateCache, string transactionID )
        {
            // Names whose info comes back null are dropped, so the batch can be shorter than the
            // names posted.
            return Batch( SlaveNames( slaveNames ).Select( n => SlaveStorage.GetSlaveInfo( n ) ).Where( i => i != null ), transactionID );
        }

        public ModifiedSlaveInfoModel GetModifiedSlaveInfoSettings( ModifiedSlaveInfoModel data, string transactionID )
        {
            // Both stamps are read from the repository clock before either query runs. The client
            // posts them back as its next "since", so a change made while the queries run is
            // reported again rather than missed.
            DateTime now = DataController.SettingsStorage.GetRepositoryDateTime();
            return new ModifiedSlaveInfoModel
            {
                LastAutoUpdate = now,
                LastDeletion = now,
                Modified = SlaveStorage.GetSlavesModifiedSince( data.LastAutoUpdate ).Select( InfoSettings ).ToList(),
                Deleted = SlaveStorage.GetSlavesDeletedSince( data.LastDeletion ).ToList(),
            };
        }

        public DataBatch<SlaveInfoSettings> GetSlaveInfoSettings( string[] slaveNames, string infoFields, string settingsFields, bool invalidateCache, string transactionID )
        {
            // Unlike GetSlaveInfos, nothing is filtered here: every name yields an entry, even one
            // whose Info or Settings is null.
            return Batch( SlaveNames( slaveNames ).Select( InfoSettings ), transactionID );
        }

        public DataBatch<SlaveSettings> GetSlaveSettingsList( string[] slaveNames, string fields, bool invalidateCache, string transactionID )
        {
            // Entries are not filtered for null here, unlike GetSlaveInfos and GetSlaveJobStates.
            return Batch( SlaveNames( slaveNames ).Select( n => SlaveStorage.GetSlaveSettings( n ) ), transactionID );
        }

        public bool SaveSlaveInfos( SlaveInfo[] slaveInfos )
        {
            return ForEach( slaveInfos, SlaveStorage.SaveSlaveInfo );
        }

        public bool DeleteSlaveJobState( string[] slaveIds )
        {
            return ForEach( slaveIds, SlaveStorage.DeleteSlaveJobState );
        }

        public bool SaveSlaveJobState( string[] taskIDs, string slaveID, string jobID )
        {
            // A null task list is stored as an empty one.
            SlaveStorage.SaveSlaveJobState( new SlaveJobState { SlaveID = slaveID, JobID = jobID, TaskIDs = taskIDs ?? new string[0] } );
            return true;
        }

        public bool ReturnRenderingStub( string machineName, string[] slaveNames )
        {
            SlaveStorage.ReturnRenderingStub( machineName, slaveNames ?? new string[0] );
            return true;
        }

        public bool EnsureRenderingStub( string machineName, string[] slaveNames, bool isUBL )
        {
            SlaveStorage.EnsureRenderingStub( machineName, slaveNames ?? new string[0], isUBL );
            return true;
        }

        public bool AddSlaveReport( SlaveReportModel data )
        {
            SlaveStorage.AddSlaveReport( data.SlaveID, data.Report );
            return true;
        }

        public bool RemoveSlaveFromThrottleQueue( string slaveName )
        {
            return SlaveStorage.RemoveSlaveFromThrottleQueue( slaveName );
        }

        public DataBatch<string> GetSlaveReportIds( string transactionID )
        {
            return Batch( SlaveStorage.GetSlaveReportIds(), transactionID );
        }

        public DataBatch<SlaveJobState> GetSlaveJobStates( string[] slaveIds, string transactionID )
        {
            // Null ids mean every worker name in storage. Workers without a job state are dropped
            // from the batch.
            return Batch( SlaveNames( slaveIds ).Select( SlaveStorage.GetSlaveJobState ).Where( s => s != null ), transactionID );
        }

        public bool DeleteSlaveReportCollection( string[] slaveIDs )
        {
            return ForEach( slaveIDs, SlaveStorage.DeleteSlaveReportCollection );
        }

        public bool DeleteSlaveReports( Report[] reports, string slaveID )
        {
            SlaveStorage.DeleteSlaveReports( slaveID, reports ?? new Report[0] );
            return true;
        }

        public bool SaveSlaveSettings( SlaveSettings[] settings )
        {
            return ForEach( settings, SlaveStorage.SaveSlaveSettings );
        }

        public bool RequestStartFromThrottleQueue( string slaveName )
        {
            return SlaveStorage.RequestStartFromThrottleQueue( slaveName, DataController.SettingsStorage.GetRecentNetworkSettings() );
        }

        public bool UpdateSlaveInThrottleQueue( string slaveName )
        {
            return SlaveStorage.UpdateSlaveInThrottleQueue( slaveName );
        }

        public int GetRenderingMachineCount( bool isUBL )
        {
            // Counts only the stubs whose IsUBL matches, so UBL and non-UBL machines are counted
            // apart.
            return SlaveStorage.GetRenderingStubs().Count( s => s.IsUBL == isUBL );
        }

        public SlaveReportCollection GetSlaveReport( string slaveID )
        {
            return SlaveStorage.GetSlaveReports( slaveID );
        }

        public DataBatch<SlaveReportCollection> GetSlaveReportsList( string[] slaveIDs, string transactionID )
        {
            // With no ids posted, this covers the ids that have report collections, not every
            // worker name.
            return Batch( ( slaveIDs ?? SlaveStorage.GetSlaveReportIds() ).Select( SlaveStorage.GetSlaveReports ), transactionID );
        }

        public bool PurgePoolsFromSlaves( string[] pools )
        {
            SlaveStorage.PurgePools( pools ?? new string[0] );
            return true;
        }

        public bool DeleteSlaves( string[] slaveNames )
        {
            return ForEach( slaveNames, SlaveStorage.DeleteSlave );
        }

        public bool SlaveExists( string slaveName )
        {
            return SlaveStorage.SlaveExists( slaveName );
        }

        public bool PurgeGroupsFromSlaves( string[] groups )
        {
            SlaveStorage.PurgeGroups( groups ?? new string[0] );
            return true;
        }

        public bool AddSlaveHistoryEntries( HistoryEntry[] entries, string slaveID, int maxEntries )
        {
            SlaveStorage.History.AddHistoryEntries( slaveID, entries ?? new HistoryEntry[0], maxEntries );
            return true;
        }

        public HistoryCollection GetSlaveHistory( string slaveID )
        {
            return SlaveStorage.History.GetHistory( slaveID );
        }

        /// <summary>
        /// Null means every worker name in storage, while an empty array means none.
        /// </summary>
        private static IEnumerable<string> SlaveNames( string[] names )
        {
            return names ?? SlaveStorage.GetSlaveNames();
        }

        /// <summary>
        /// Info and settings are two separate reads, so either can be null for a name.
        /// </summary>
        private static SlaveInfoSettings InfoSettings( string name )
        {
            return new SlaveInfoSettings { Info = SlaveStorage.GetSlaveInfo( name ), Settings = SlaveStorage.GetSlaveSettings( name ) };
        }
    }
}
