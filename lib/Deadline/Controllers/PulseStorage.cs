using Deadline.Pulses;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The Pulses' infos, settings and histories.
    /// </summary>
    public class PulseStorage : InfoSettingsStorage<PulseInfo, PulseSettings, PulseInfoSettings>
    {
        public PulseStorage( MongoDatabase database ) : base( database, "Pulse" )
        {
        }

        /// <summary>
        /// Nothing here follows the Pulses' documents, so there is nothing to poll.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }

        /// <summary>
        /// The primary Pulse's settings, or null when none is the primary.
        /// </summary>
        public PulseSettings GetPrimaryPulseSettings( bool invalidateCache = true )
        {
            return GetPrimarySettings();
        }

        /// <summary>
        /// The Pulse's settings, or null when none are stored.
        /// </summary>
        public PulseSettings GetPulseSettings( string name, bool invalidateCache = true )
        {
            return Settings.Get( name );
        }

        public void SavePulseSettings( params PulseSettings[] settings )
        {
            SaveSettings( settings );
        }
    }
}
