using System.Linq;

using Deadline.LicenseForwarder;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The licence forwarders' reports of themselves, their settings and histories.
    /// </summary>
    public class LicenseForwarderStorage : InfoSettingsStorage<LicenseForwarderInfo, LicenseForwarderSettings, LicenseForwarderInfoSettings>
    {
        public LicenseForwarderStorage( MongoDatabase database ) : base( database, "LicenseForwarder" )
        {
        }

        /// <summary>
        /// The forwarder's settings; the defaults when none are stored.
        /// </summary>
        public LicenseForwarderSettings GetLicenseForwarderSettings( string name )
        {
            return Settings.Get( name ) ?? new LicenseForwarderSettings { Name = name };
        }

        public void SaveLicenseForwarderInfo( LicenseForwarderInfo info )
        {
            Infos.Save( new[] { info } );
        }

        /// <summary>
        /// The running forwarders of the region.
        /// </summary>
        public LicenseForwarderInfo[] GetActiveLicenseForwarders( string region )
        {
            return Infos.GetAll().Where( i => i.Status == LicenseForwarderStatus.Running && i.Region == ( region ?? "" ) ).ToArray();
        }
    }
}
