using Deadline.LicenseForwarder;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.LicenseForwarderModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/licenseforwarders routes: the licence forwarders' infos and settings, by name and by region.
    /// </summary>
    public partial class ProxyWebService
    {
        public LicenseForwarderInfo GetLicenseForwarderInfo( string licenseForwarderName, bool invalidateCache )
        {
            return DataController.LicenseForwarderStorage.Infos.Get( licenseForwarderName );
        }

        public bool LicenseForwarderExists( string licenseForwarderName )
        {
            return DataController.LicenseForwarderStorage.Exists( licenseForwarderName );
        }

        /// <summary>
        /// The storage's results are wrapped in a DataBatch with the caller's transactionID. Every
        /// list route in this class goes through Batch the same way.
        /// </summary>
        public DataBatch<LicenseForwarderInfo> GetLicenseForwarderInfos( string[] licenseForwarderNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.LicenseForwarderStorage.Infos.Get( licenseForwarderNames ), transactionID );
        }

        public DataBatch<LicenseForwarderInfoSettings> GetLicenseForwarderInfoSettings( string[] licenseForwarderNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.LicenseForwarderStorage.GetInfoSettings( licenseForwarderNames ), transactionID );
        }

        public DataBatch<LicenseForwarderInfo> GetActiveLicenseForwarderForRegion( string region, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.LicenseForwarderStorage.GetActiveLicenseForwarders( region ), transactionID );
        }

        public ModifiedLicenseForwardersModel GetModifiedLicenseForwarders( ModifiedLicenseForwardersModel data )
        {
            // The client's model goes to the storage whole, and the reply is the model the storage
            // returns for it.
            return DataController.LicenseForwarderStorage.GetModified( data );
        }

        public DataBatch<string> GetLicenseForwarderNames( bool invalidateCache, string transactionID )
        {
            return Batch( DataController.LicenseForwarderStorage.GetNames(), transactionID );
        }

        public LicenseForwarderSettings GetPrimaryLicenseForwarderSettings( string region, bool invalidateCache )
        {
            return DataController.LicenseForwarderStorage.GetPrimarySettings( region );
        }

        public bool SaveLicenseForwarderInfos( LicenseForwarderInfo[] licenseForwarderInfos )
        {
            // Returns true whenever Save returns; a failed save reaches the caller only as an
            // exception.
            DataController.LicenseForwarderStorage.Infos.Save( licenseForwarderInfos );
            return true;
        }

        public bool DeleteLicenseForwarders( string[] licenseForwarderNames )
        {
            // Unlike the saves, the result here is the storage's own answer.
            return DataController.LicenseForwarderStorage.Delete( licenseForwarderNames );
        }

        public bool SaveLicenseForwarderSettings( LicenseForwarderSettings[] licenseForwarderSettings )
        {
            // Settings are saved through SaveSettings, not through Settings.Save as the infos are.
            // True means only that no exception was thrown.
            DataController.LicenseForwarderStorage.SaveSettings( licenseForwarderSettings );
            return true;
        }

        public DataBatch<LicenseForwarderSettings> GetLicenseForwarderSettingsList( string[] licenseForwarderNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.LicenseForwarderStorage.Settings.Get( licenseForwarderNames ), transactionID );
        }
    }
}
