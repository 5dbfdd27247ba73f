using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Deadline.Configuration;
using Deadline.Pools;
using Deadline.PowerMgmt;
using Deadline.Reports;
using Deadline.Scheduling;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The repository-wide settings: network settings, pools and groups, power management, event order, usage based
    /// licensing, histories and the housekeeping locks.
    /// </summary>
    public partial class SettingsStorage
    {
        public const string HouseCleaningLock = "HouseCleaning";
        public const string PendingJobScanLock = "PendingJobScan";
        public const string RepositoryRepairLock = "RepositoryRepair";
        public const string ThermalShutdownLock = "ThermalShutdown";
        public const string RepositoryHistoryID = "repository";
        public const string PowerManagementHistoryID = "powermanagement";

        private static readonly object s_lock = new object();

        private readonly MongoDatabase m_database;

        /// <summary>
        /// The single settings documents: pools, groups, power management options, locks, ...
        /// </summary>
        public SingleDocumentStorage Documents => new SingleDocumentStorage( m_database, "RepositorySettings" );

        public HistoryStorage HistoryStorage => new HistoryStorage( m_database );

        private MongoGenericStorage<LockEntry> Locks => new MongoGenericStorage<LockEntry>( m_database, "HousekeepingLocks" );

        public void SaveNetworkSettings( DeadlineNetworkSettings settings )
        {
            m_networkSettings.Save( NetworkSettingsID, settings );
        }

        /// <summary>
        /// True when the database answers.
        /// </summary>
        public bool IsConnectedToDatabase()
        {
            try
            {
                m_networkSettings.Get( NetworkSettingsID );
                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// The database's collections and how many documents each holds.
        /// </summary>
        public string GetDatabaseStatisticsString()
        {
            StringBuilder text = new StringBuilder( m_database.ConnectionString ).AppendLine();
            foreach( string name in m_database.GetCollectionNames().OrderBy( n => n ) )
            {
                text.AppendLine( name + ": " + m_database.GetCollection( name ).FindAll().Count + " documents" );
            }
            return text.ToString();
        }

        /// <summary>
        /// The pools (or groups, by the id "Groups"); none when none were saved.
        /// </summary>
        public PoolCollections GetPoolCollections( string id )
        {
            return Documents.Get<PoolCollections>( id ) ?? new PoolCollections();
        }

        /// <summary>
        /// Saves the pools (or groups); the renames that they carry are for the jobs and workers, and are not kept.
        /// </summary>
        public void SavePoolCollections( PoolCollections pools, string id )
        {
            Documents.Save( new PoolCollections { Names = pools.Names }, id );
        }

        public PowerManagementOptions GetPowerManagementOptions()
        {
            return Documents.Get<PowerManagementOptions>() ?? new PowerManagementOptions();
        }

        public LockEntries GetLockEntries()
        {
            return new LockEntries { Entries = Locks.GetAll().ToDictionary( e => e.Name ) };
        }

        /// <summary>
        /// Gives the machine the housekeeping lock when no other machine holds it, or its holder's last heartbeat is
        /// older than the network settings' HousekeepingLockTimeout; false when another machine keeps it.
        /// </summary>
        public bool StartLock( string lockName, string machineName )
        {
            return UpdateLock( lockName, entry =>
            {
                TimeSpan timeout = TimeSpan.FromMinutes( GetRecentNetworkSettings().HousekeepingLockTimeout );
                if( entry.MachineName != "" && entry.MachineName != machineName && GetRepositoryDateTime() - entry.LastHeartBeat <= timeout )
                {
                    return false;
                }
                entry.MachineName = machineName;
                entry.LastHeartBeat = GetRepositoryDateTime();
                return true;
            } );
        }

        /// <summary>
        /// The holder's heartbeat; false when the machine does not hold the lock (any more).
        /// </summary>
        public bool SetLockHeartBeat( string lockName, string machineName )
        {
            return UpdateLock( lockName, entry =>
            {
                if( entry.MachineName != machineName )
                {
                    return false;
                }
                entry.LastHeartBeat = GetRepositoryDateTime();
                return true;
            } );
        }

        /// <summary>
        /// Releases the machine's lock, noting the time as its last check when lastCheck is true; false when the machine
        /// does not hold the lock.
        /// </summary>
        public bool FinishLock( string lockName, string machineName, bool lastCheck )
        {
            return UpdateLock( lockName, entry =>
            {
                if( entry.MachineName != machineName )
                {
                    return false;
                }
                entry.MachineName = "";
                if( lastCheck )
                {
                    entry.LastCheck = GetRepositoryDateTime();
                }
                return true;
            } );
        }

        /// <summary>
        /// The number of workers that may render under usage based licensing at once.
        /// </summary>
        public int GetUBLLimit()
        {
            return GetUsageBasedLicensing().Limit;
        }

        public void SetUBLLimit( int limit )
        {
            lock( s_lock )
            {
                UsageBasedLicensing licensing = GetUsageBasedLicensing();
                licensing.Limit = limit;
                Documents.Save( licensing );
            }
        }

        /// <summary>
        /// Checks out one unit of the limit for the worker (it keeps the one it has); false when all are out.
        /// </summary>
        public bool CheckoutUBLLimit( string slaveName )
        {
            lock( s_lock )
            {
                UsageBasedLicensing licensing = GetUsageBasedLicensing();
                if( !licensing.SlaveNames.Contains( slaveName ) )
                {
                    if( licensing.SlaveNames.Count >= licensing.Limit )
                    {
                        return false;
                    }
                    licensing.SlaveNames.Add( slaveName );
                    Documents.Save( licensing );
                }
                return true;
            }
        }

        /// <summary>
        /// Gives the worker's unit back; false when it had none.
        /// </summary>
        public bool ReturnUBLLimit( string slaveName )
        {
            lock( s_lock )
            {
                UsageBasedLicensing licensing = GetUsageBasedLicensing();
                bool returned = licensing.SlaveNames.Remove( slaveName );
                Documents.Save( licensing );
                return returned;
            }
        }

        private UsageBasedLicensing GetUsageBasedLicensing()
        {
            return Documents.Get<UsageBasedLicensing>() ?? new UsageBasedLicensing();
        }

        /// <summary>
        /// Updates the lock's entry in one step that no other program or thread comes between; what update returns.
        /// </summary>
        private bool UpdateLock( string lockName, Func<LockEntry, bool> update )
        {
            if( Locks.Get( lockName ) == null )
            {
                Locks.Save( lockName, new LockEntry { Name = lockName } );
            }
            bool updated = false;
            Locks.FindAndModify( e => e.Name == lockName, e => 0, e => updated = update( e ) );
            return updated;
        }

        /// <summary>
        /// The usage based licensing limit and the workers that hold a unit of it.
        /// </summary>
        private class UsageBasedLicensing
        {
            public int Limit { get; set; }

            public List<string> SlaveNames { get; set; } = new List<string>();
        }
    }
}
