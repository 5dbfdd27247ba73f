using System;
using System.Linq;

using Deadline.Dash;
using Deadline.ProxyServer.DeadlineModels;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The cloud portal's settings, infrastructures, fleet requests, fleet instances and fleet health.
    /// </summary>
    public class DashStorage
    {
        private readonly MongoGenericStorage<RegionFleetsHealth> m_fleetHealth;

        public DashStorage( MongoDatabase database )
        {
            Documents = new SingleDocumentStorage( database, "DashSettings" );
            m_fleetHealth = new MongoGenericStorage<RegionFleetsHealth>( database, "DashFleetHealth" );
            Infrastructures = new TrackedStorage<AWSPortalInfrastructure>( database, "DashInfrastructures" );
            FleetRequests = new TrackedStorage<DashFleetRequest>( database, "DashFleetRequests" );
            FleetInstances = new TrackedStorage<DashFleetInstance>( database, "DashFleetInstances" );
        }

        /// <summary>
        /// The portal's settings and the asset server's settings and info.
        /// </summary>
        public SingleDocumentStorage Documents { get; }

        public TrackedStorage<AWSPortalInfrastructure> Infrastructures { get; }

        public TrackedStorage<DashFleetRequest> FleetRequests { get; }

        public TrackedStorage<DashFleetInstance> FleetInstances { get; }

        /// <summary>
        /// Nothing here follows the resource tracker's documents, so there is nothing to poll.
        /// </summary>
        public void StartResourceTrackerAutoUpdating()
        {
        }

        /// <summary>
        /// The portal's settings; the defaults when none are stored.
        /// </summary>
        public AWSPortalSettings GetDAWSSettings( bool invalidateCache = true )
        {
            return Documents.Get<AWSPortalSettings>() ?? new AWSPortalSettings();
        }

        public void UpdateDashFleetHealth( RegionFleetsHealth health )
        {
            health.LastUpdate = DateTime.Now;
            m_fleetHealth.Save( health.Region, health );
        }

        /// <summary>
        /// The region's fleet health in short, or null when none was stored for it.
        /// </summary>
        public FleetHealthStatusModel GetFleetHealthSummary( string region )
        {
            RegionFleetsHealth health = region == null ? null : m_fleetHealth.Get( region );
            if( health == null )
            {
                return null;
            }
            string[] unhealthy = health.Fleets.Where( f => !f.Value ).Select( f => f.Key ).ToArray();
            return new FleetHealthStatusModel { Region = region, Healthy = unhealthy.Length == 0, UnhealthyFleets = unhealthy.ToList(), LastUpdate = health.LastUpdate };
        }
    }
}
