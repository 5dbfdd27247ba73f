using System.Linq;

using Deadline.LicenseForwarder;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The licence forwarders' reports of themselves and their settings.
    /// </summary>
    public class LicenseForwarderStorage
    {
        private readonly MongoGenericStorage<LicenseForwarderInfo> m_infos;
        private readonly MongoGenericStorage<LicenseForwarderSettings> m_settings;

        public LicenseForwarderStorage( MongoDatabase database )
        {
            m_infos = new MongoGenericStorage<LicenseForwarderInfo>( database, "LicenseForwarderInfo" );
            m_settings = new MongoGenericStorage<LicenseForwarderSettings>( database, "LicenseForwarderSettings" );
        }

        /// <summary>
        /// The forwarder's info, or null when it never reported.
        /// </summary>
        public LicenseForwarderInfo GetLicenseForwarderInfo( string name )
        {
            return m_infos.Get( name );
        }

        public LicenseForwarderInfo[] GetLicenseForwarderInfos()
        {
            return m_infos.GetAll().ToArray();
        }

        public void SaveLicenseForwarderInfo( LicenseForwarderInfo info )
        {
            m_infos.Save( info.Name, info );
        }

        /// <summary>
        /// The forwarder's settings; the defaults when none are stored.
        /// </summary>
        public LicenseForwarderSettings GetLicenseForwarderSettings( string name )
        {
            return m_settings.Get( name ) ?? new LicenseForwarderSettings { Name = name };
        }

        public void SaveLicenseForwarderSettings( LicenseForwarderSettings settings )
        {
            m_settings.Save( settings.Name, settings );
        }

        /// <summary>
        /// Deletes the forwarder's info and settings; false when it had neither.
        /// </summary>
        public bool DeleteLicenseForwarder( string name )
        {
            return m_infos.Delete( name ) | m_settings.Delete( name );
        }
    }
}
