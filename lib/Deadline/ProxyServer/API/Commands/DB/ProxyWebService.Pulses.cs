using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.PulseModels;
using Deadline.Pulses;
using Deadline.Reports;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The /db/pulse routes: the Pulses' infos, settings and histories.
    /// </summary>
    public partial class ProxyWebService
    {
        public PulseSettings GetPrimaryPulseSettings( bool invalidateCache )
        {
            // Only the settings reads pass invalidateCache on to the storage; the info reads go to
            // Infos.Get without it.
            return DataController.PulseStorage.GetPrimaryPulseSettings( invalidateCache );
        }

        public DataBatch<PulseInfo> GetPulseInfos( string[] pulseNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.PulseStorage.Infos.Get( pulseNames ), transactionID );
        }

        public ModifiedPulseModel GetModifiedPulses( ModifiedPulseModel data )
        {
            // The storage builds the reply from the client's model.
            return DataController.PulseStorage.GetModified( data );
        }

        public DataBatch<string> GetPulseNames( bool invalidateCache, string transactionID )
        {
            return Batch( DataController.PulseStorage.GetNames(), transactionID );
        }

        public HistoryCollection GetPulseReports( string pulseName )
        {
            return DataController.PulseStorage.GetHistory( pulseName );
        }

        public PulseSettings GetPulseSettings( string pulseName, bool invalidateCache )
        {
            return DataController.PulseStorage.GetPulseSettings( pulseName, invalidateCache );
        }

        public PulseInfo GetPulseInfo( string pulseName, bool invalidateCache )
        {
            return DataController.PulseStorage.Infos.Get( pulseName );
        }

        public bool PulseExists( string pulseName )
        {
            return DataController.PulseStorage.Exists( pulseName );
        }

        public bool SavePulseInfos( PulseInfo[] pulseInfos )
        {
            DataController.PulseStorage.Infos.Save( pulseInfos );
            return true;
        }

        public DataBatch<PulseInfoSettings> GetPulseInfoSettings( string[] pulseNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.PulseStorage.GetInfoSettings( pulseNames ), transactionID );
        }

        public DataBatch<PulseSettings> GetPulseSettingsList( string[] pulseNames, bool invalidateCache, string transactionID )
        {
            return Batch( DataController.PulseStorage.Settings.Get( pulseNames ), transactionID );
        }

        public bool SavePulseSettings( PulseSettings[] settingsList )
        {
            DataController.PulseStorage.SavePulseSettings( settingsList );
            return true;
        }

        public bool DeletePulses( string[] pulseNames )
        {
            DataController.PulseStorage.Delete( pulseNames );
            // True once Delete returns. Unlike the forwarders' and proxies' deletes, no result
            // comes from the storage.
            return true;
        }

        public bool AddPulseHistoryEntries( HistoryEntry[] entries, string pulseName, int maxEntries )
        {
            // The storage takes the pulse name first; maxEntries is passed on as given.
            DataController.PulseStorage.AddHistoryEntries( pulseName, entries, maxEntries );
            return true;
        }
    }
}
