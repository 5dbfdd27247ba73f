using System;

using Deadline.Configuration;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The repository's settings documents.
    /// </summary>
    public partial class SettingsStorage
    {
        private const string NetworkSettingsID = "network";

        private readonly MongoGenericStorage<DeadlineNetworkSettings> m_networkSettings;

        public SettingsStorage( MongoDatabase database )
        {
            m_networkSettings = new MongoGenericStorage<DeadlineNetworkSettings>( database, "NetworkSettings" );
            m_database = database;
        }

        /// <summary>
        /// The network settings as stored; the defaults where none are.
        /// </summary>
        public DeadlineNetworkSettings GetRecentNetworkSettings()
        {
            return m_networkSettings.Get( NetworkSettingsID ) ?? new DeadlineNetworkSettings();
        }

        /// <summary>
        /// The repository's clock; its database is a file that this machine opens, so that is this machine's.
        /// </summary>
        public DateTime GetRepositoryDateTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// The settings are read straight from the database, so there is nothing to keep up to date.
        /// </summary>
        public void StartAutoUpdating()
        {
        }
    }
}
