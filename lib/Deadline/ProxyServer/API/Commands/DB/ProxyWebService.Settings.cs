using System;
using System.Collections.Generic;

using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Monitor;
using Deadline.Pools;
using Deadline.PowerMgmt;
using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.ProxyServer.API.ServiceModels.SettingModels;
using Deadline.Reports;
using Deadline.Scheduling;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/settings routes: the repository-wide settings, histories and housekeeping locks, and the database.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// Pools and groups are both stored as PoolCollections, told apart only by these IDs.
        /// Changing a value points at a different saved document.
        /// </summary>
        internal const string PoolsID = "Pools";
        internal const string GroupsID = "Groups";
        /// <summary>
        /// Key of the saved event plugin order.
        /// </summary>
        private const string EventOrderID = "EventOrder";

        private static SettingsStorage RepositorySettings => DataController.SettingsStorage;

        public bool UpdatePrimaryBalancer( string oldPrimary, string newPrimary )
        {
            return DataController.BalancerStorage.UpdatePrimary( oldPrimary, newPrimary );
        }

        public PowerManagementOptions GetPowerManagementOptions( bool invalidateCache )
        {
            // A default PowerManagementOptions when none is saved, so callers never get null here.
            return RepositorySettings.Documents.Get<PowerManagementOptions>() ?? new PowerManagementOptions();
        }

        public bool SavePowerManagementOptions( PowerManagementOptions powerManagementOptions )
        {
            RepositorySettings.Documents.Save( powerManagementOptions );
            return true;
        }

        public HistoryCollection GetPowerManagementHistory()
        {
            // Power management and repository history share one history storage, split by these
            // IDs.
            return RepositorySettings.HistoryStorage.GetHistory( SettingsStorage.PowerManagementHistoryID );
        }

        public bool AddPowerManagementHistoryEntries( HistoryEntry[] entries, int maxEntries )
        {
            RepositorySettings.HistoryStorage.AddHistoryEntries( SettingsStorage.PowerManagementHistoryID, entries, maxEntries );
            return true;
        }

        public HistoryCollection GetRepositoryHistory()
        {
            return RepositorySettings.HistoryStorage.GetHistory( SettingsStorage.RepositoryHistoryID );
        }

        public bool AddRepositoryHistoryEntries( HistoryEntry[] entries, int maxEntries )
        {
            RepositorySettings.HistoryStorage.AddHistoryEntries( SettingsStorage.RepositoryHistoryID, entries, maxEntries );
            return true;
        }

        public bool StartHouseCleaning( string machineName )
        {
            // Each housekeeping task has its own lock key, used with the same three calls:
            // StartLock, SetLockHeartBeat and FinishLock. Each is given the machine's name.
            return RepositorySettings.StartLock( SettingsStorage.HouseCleaningLock, machineName );
        }

        public bool SetLastHouseCleaningHeartBeat( string slaveName )
        {
            return RepositorySettings.SetLockHeartBeat( SettingsStorage.HouseCleaningLock, slaveName );
        }

        public bool FinishHouseCleaning( string machineName, bool lastCheck )
        {
            return RepositorySettings.FinishLock( SettingsStorage.HouseCleaningLock, machineName, lastCheck );
        }

        public bool StartPendingJobScan( string machineName )
        {
            return RepositorySettings.StartLock( SettingsStorage.PendingJobScanLock, machineName );
        }

        public bool SetLastPendingJobHeartBeat( string slaveName )
        {
            return RepositorySettings.SetLockHeartBeat( SettingsStorage.PendingJobScanLock, slaveName );
        }

        public bool FinishPendingJobScan( string machineName, bool lastCheck )
        {
            return RepositorySettings.FinishLock( SettingsStorage.PendingJobScanLock, machineName, lastCheck );
        }

        public bool StartRepositoryRepair( string machineName )
        {
            return RepositorySettings.StartLock( SettingsStorage.RepositoryRepairLock, machineName );
        }

        public bool SetLastRepositoryRepairHeartBeat( string machineName )
        {
            return RepositorySettings.SetLockHeartBeat( SettingsStorage.RepositoryRepairLock, machineName );
        }

        public bool FinishRepositoryRepair( string machineName, bool lastCheck )
        {
            return RepositorySettings.FinishLock( SettingsStorage.RepositoryRepairLock, machineName, lastCheck );
        }

        public bool StartThermalShutdown( string machineName )
        {
            return RepositorySettings.StartLock( SettingsStorage.ThermalShutdownLock, machineName );
        }

        public bool SetLastThermalShutdownHeartBeat( string machineName )
        {
            return RepositorySettings.SetLockHeartBeat( SettingsStorage.ThermalShutdownLock, machineName );
        }

        public bool FinishThermalShutdown( string machineName, bool lastCheck )
        {
            return RepositorySettings.FinishLock( SettingsStorage.ThermalShutdownLock, machineName, lastCheck );
        }

        public LockEntries GetLockEntries()
        {
            return RepositorySettings.GetLockEntries();
        }

        public PoolCollections GetPoolCollections( bool invalidateCache )
        {
            return RepositorySettings.GetPoolCollections( PoolsID );
        }

        /// <summary>
        /// Saves the pools; the jobs and workers in a renamed pool move to its new name.
        /// </summary>
        public bool SavePoolCollections( PoolCollections pools )
        {
            // The pool collections are saved before jobs and workers are renamed; if a rename
            // throws, the saved pools stay. The empty dictionary leaves group names unchanged.
            RepositorySettings.SavePoolCollections( pools, PoolsID );
            DataController.JobStorage.RenamePoolsAndGroups( pools.Renamed, new Dictionary<string, string>() );
            DataController.SlaveStorage.RenamePoolsAndGroups( pools.Renamed, new Dictionary<string, string>() );
            return true;
        }

        public PoolCollections GetGroupCollections( bool invalidateCache )
        {
            return RepositorySettings.GetPoolCollections( GroupsID );
        }

        /// <summary>
        /// Saves the groups; the jobs and workers in a renamed group move to its new name.
        /// </summary>
        public bool SaveGroupCollections( PoolCollections groups )
        {
            RepositorySettings.SavePoolCollections( groups, GroupsID );
            // This mirrors SavePoolCollections: the empty dictionary leaves pool names unchanged.
            DataController.JobStorage.RenamePoolsAndGroups( new Dictionary<string, string>(), groups.Renamed );
            DataController.SlaveStorage.RenamePoolsAndGroups( new Dictionary<string, string>(), groups.Renamed );
            return true;
        }

        public string[] GetEventOrder()
        {
            // An empty order when none is saved.
            return RepositorySettings.Documents.Get<string[]>( EventOrderID ) ?? new string[0];
        }

        public bool SetEventOrder( string[] eventNameOrder )
        {
            RepositorySettings.Documents.Save( eventNameOrder, EventOrderID );
            return true;
        }

        public MonitorLayoutCollection GetMonitorLayouts( bool invalidateCache )
        {
            return RepositorySettings.Documents.Get<MonitorLayoutCollection>() ?? new MonitorLayoutCollection();
        }

        public bool SaveMonitorLayouts( MonitorLayoutCollection layouts )
        {
            RepositorySettings.Documents.Save( layouts );
            return true;
        }

        public DeadlineNetworkSettings GetNetworkSettings( string fields, bool invalidateCache )
        {
            return RepositorySettings.GetRecentNetworkSettings();
        }

        public bool SaveNetworkSettings( DeadlineNetworkSettings networkSettings )
        {
            RepositorySettings.SaveNetworkSettings( networkSettings );
            return true;
        }

        public DeadlineNetworkFilters GetNetworkFilters()
        {
            return RepositorySettings.GetNetworkFilters();
        }

        /// <summary>
        /// The filters are part of the network settings.
        /// </summary>
        public bool SaveNetworkFilters( DeadlineNetworkFilters filters )
        {
            // Read, change, save: only the filters are replaced, and the other network settings
            // are saved back as they were read.
            DeadlineNetworkSettings settings = RepositorySettings.GetRecentNetworkSettings();
            settings.NetworkFilters = filters;
            RepositorySettings.SaveNetworkSettings( settings );
            return true;
        }

        public RepositoryVersionModel GetVersions()
        {
            // This is the version of the assembly that holds DeadlineConfig, which need not match
            // the VersionText shown in the landing info.
            return new RepositoryVersionModel { Version = typeof( DeadlineConfig ).Assembly.GetName().Version.ToString() };
        }

        public int GetUBLLimit()
        {
            return RepositorySettings.GetUBLLimit();
        }

        public bool SetUBLLimit( int limit )
        {
            RepositorySettings.SetUBLLimit( limit );
            return true;
        }

        public bool CheckoutUBLLimit( string slaveName )
        {
            return RepositorySettings.CheckoutUBLLimit( slaveName );
        }

        public bool ReturnUBLLimit( string slaveName )
        {
            return RepositorySettings.ReturnUBLLimit( slaveName );
        }

        public DateTime GetRepositoryDateTime()
        {
            return RepositorySettings.GetRepositoryDateTime();
        }

        public bool IsConnectedToDatabase()
        {
            return RepositorySettings.IsConnectedToDatabase();
        }

        public string GetDatabaseConnectionString()
        {
            return DataController.DeadlineMongoDB.ConnectionString;
        }

        /// <summary>
        /// The database is a file that this process opens, through its one connection.
        /// </summary>
        public int GetAvailableDatabaseConnections()
        {
            // So the count is 1 while connected and 0 otherwise.
            return IsConnectedToDatabase() ? 1 : 0;
        }

        public string GetDatabaseStatisticsString()
        {
            return RepositorySettings.GetDatabaseStatisticsString();
        }

        /// <summary>
        /// Deletes the reports and history entries older than the model's end; returns how many.
        /// </summary>
        public long PurgeDatabase( DateTimeModel dateTimeModel )
        {
            // Reports are purged before history entries, and the two counts are added. If the
            // history purge throws, the reports are already gone and no count is returned.
            // dateTimeModel must not be null.
            return DataController.JobStorage.PurgeReports( dateTimeModel.EndDate ) + RepositorySettings.HistoryStorage.PurgeHistoryEntries( dateTimeModel.EndDate );
        }
    }
}
