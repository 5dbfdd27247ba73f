using System;
using System.Linq;

using Deadline.Slaves;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The workers' reports of themselves and their settings.
    /// </summary>
    public partial class SlaveStorage
    {
        private readonly MongoGenericStorage<SlaveInfo> m_infos;
        private readonly MongoGenericStorage<SlaveSettings> m_settings;
        private readonly CollectionAutoUpdater<SlaveInfo> m_infoUpdates;

        public SlaveStorage( MongoDatabase database )
        {
            m_infoUpdates = new CollectionAutoUpdater<SlaveInfo>( database, "SlaveInfo" );
            m_infos = new MongoGenericStorage<SlaveInfo>( database, "SlaveInfo" );
            m_settings = new MongoGenericStorage<SlaveSettings>( database, "SlaveSettings" );
            InitializeRecords( database );
        }

        /// <summary>
        /// What changes in the workers' infos, once auto-updating has started; a new subscriber first gets every
        /// current one.
        /// </summary>
        public event AutoUpdateEventHandler<SlaveInfo> AutoUpdateEvent
        {
            add { m_infoUpdates.Updated += value; }
            remove { m_infoUpdates.Updated -= value; }
        }

        /// <summary>
        /// Starts following the workers' infos (see CollectionAutoUpdater.Start).
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
            m_infoUpdates.Start( useUpdateTimeout );
        }

        public void FlushCache()
        {
            m_infoUpdates.Flush();
        }

        public void SaveSlaveInfo( SlaveInfo info )
        {
            m_infos.Save( info.Name, info );
        }

        /// <summary>
        /// The worker's info, or null when it never reported.
        /// </summary>
        public SlaveInfo GetSlaveInfo( string name, bool invalidateCache = true )
        {
            return m_infos.Get( name );
        }

        public SlaveInfo[] GetSlaveInfos()
        {
            return m_infos.GetAll().ToArray();
        }

        /// <summary>
        /// The worker's settings; the defaults when none are stored.
        /// </summary>
        public SlaveSettings GetSlaveSettings( string name, bool invalidateCache = true )
        {
            return m_settings.Get( name ) ?? new SlaveSettings { Name = name };
        }

        public void SaveSlaveSettings( SlaveSettings settings )
        {
            settings.LastWriteTime = DateTime.Now;
            m_settings.Save( settings.Name, settings );
        }
    }
}
