using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Models.Autoscaling;
using Deadline.ProxyServer.API.ServiceModels.RemoteCommandModels;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using Deadline.Slaves;
using Deadline.StorageDB.MongoDB;

namespace Deadline.Controllers
{
    /// <summary>
    /// Autoscaling fleets in the repository, and the workers registered into them: a registered worker takes its
    /// fleet's pools and groups.
    /// </summary>
    public class AutoscalingController
    {
        private readonly DataController m_dataController;
        private readonly MongoGenericStorage<DeadlineWorkerFleet> m_fleets;

        public AutoscalingController( DataController dataController )
        {
            m_dataController = dataController;
            // Fleets live in the "WorkerFleets" collection; renaming it loses sight of fleets
            // already saved.
            m_fleets = new MongoGenericStorage<DeadlineWorkerFleet>( dataController.DeadlineMongoDB, "WorkerFleets" );
        }

        /// <summary>
        /// Looked up through the data controller on each use, not cached.
        /// </summary>
        private SlaveStorage Slaves => m_dataController.SlaveStorage;

        /// <summary>
        /// Saves the fleet (under a new id when it has none); UserAutoscalingException when one with its id or name exists.
        /// </summary>
        public string CreateFleet( IDeadlineWorkerFleet fleet )
        {
            // The name is required because uniqueness below is checked by name as well as by id.
            if( string.IsNullOrEmpty( fleet.Name ) )
            {
                throw new InvalidOperationException( "A fleet needs a FleetName." );
            }
            // A caller's id is kept as given; a fresh 32-digit hex id is made only when it is null
            // or empty.
            fleet.WorkerFleetId = string.IsNullOrEmpty( fleet.WorkerFleetId ) ? Guid.NewGuid().ToString( "N" ) : fleet.WorkerFleetId;
            // A fleet whose id or name any saved fleet already has is rejected, which keeps both
            // unique.
            if( m_fleets.GetAll().Any( f => f.WorkerFleetId == fleet.WorkerFleetId || f.Name == fleet.Name ) )
            {
                throw new UserAutoscalingException( "A fleet with the id '" + fleet.WorkerFleetId + "' or the name '" + fleet.Name + "' exists." );
            }
            // The cast needs a DeadlineWorkerFleet; any other IDeadlineWorkerFleet implementation
            // throws InvalidCastException here.
            m_fleets.Save( fleet.WorkerFleetId, (DeadlineWorkerFleet)fleet );
            return fleet.WorkerFleetId;
        }

        /// <summary>
        /// Deletes a fleet that no worker is registered in.
        /// </summary>
        public void DeleteFleet( string fleetId )
        {
            // A missing fleet and a fleet that still has workers both get this one exception.
            if( m_fleets.Get( fleetId ) == null || FleetWorkers( fleetId ).Any() )
            {
                throw new UserAutoscalingException( "There is no fleet '" + fleetId + "' without workers to delete." );
            }
            m_fleets.Delete( fleetId );
        }

        public void UpdateFleetScaleSettings( string fleetId, IScaleSettings scaleSettings ) => UpdateFleet( fleetId, f => f.ScaleSettings = scaleSettings );

        public void UpdateFleetMetadata( string fleetId, Dictionary<string, string> metadata ) => UpdateFleet( fleetId, f => f.Metadata = metadata );

        /// <summary>
        /// The fleet's workers take the new settings too.
        /// </summary>
        public void UpdateFleetCommonWorkerSettings( string fleetId, ICommonWorkerSettings settings )
        {
            // The fleet is updated first, so an unknown fleet throws before any worker changes.
            UpdateFleet( fleetId, f => f.CommonWorkerSettings = settings );
            // ToList reads all the fleet's workers before the first one is saved.
            FleetWorkers( fleetId ).ToList().ForEach( w => ApplyCommonWorkerSettings( w, settings ) );
        }

        public void GetFleets( List<string> fleetIdFilters, string lastId, out bool hasMoreResults, int maxResults, out List<IDeadlineWorkerFleet> fleets )
        {
            // A null filter lists every fleet, while an empty list lists none. Pages are keyed by
            // fleet id.
            fleets = PaginationToken.GetPage( m_fleets.GetAll().Where( f => fleetIdFilters == null || fleetIdFilters.Contains( f.WorkerFleetId ) ),
                f => f.WorkerFleetId, lastId, maxResults, out hasMoreResults ).ToList<IDeadlineWorkerFleet>();
        }

        /// <summary>
        /// The fleet's workers after lastId whose OS ("OS"), status ("Stat") and version ("Ver") begin with a value
        /// that the filter lists.
        /// </summary>
        public void GetFleetWorkersPage( string fleetId, int maxResults, out List<TruncWorkerInfo> workers, out bool hasMoreResults, string lastId, Dictionary<string, List<string>> filters )
        {
            // Called only so that an unknown fleet throws.
            GetFleet( fleetId );
            // A worker without stored info is still listed, by its name alone.
            IEnumerable<TruncWorkerInfo> all = FleetWorkers( fleetId ).Select( s => Slaves.GetSlaveInfo( s.Name ) ?? new SlaveInfo { Name = s.Name } )
                .Select( i => new TruncWorkerInfo { Name = i.Name, Status = i.Status.ToString(), OS = i.OS, Version = i.Version } );
            foreach( (string key, List<string> values) in filters ?? new Dictionary<string, List<string>>() )
            {
                // Any key other than "OS" or "Stat" filters on the version, so unknown keys do not
                // throw.
                Func<TruncWorkerInfo, string> value = key == "OS" ? w => w.OS : key == "Stat" ? w => w.Status : w => w.Version;
                // Values under one key are alternatives; each key narrows further. Matching is a
                // case-insensitive prefix, e.g. "win" matches "Windows".
                all = all.Where( w => values.Any( v => value( w ).StartsWith( v, StringComparison.OrdinalIgnoreCase ) ) ).ToList();
            }
            workers = PaginationToken.GetPage( all, w => w.Name, lastId, maxResults, out hasMoreResults );
        }

        /// <summary>
        /// Registers the worker into the fleet; its settings take the fleet's common worker settings.
        /// </summary>
        public void RegisterWorker( string workerName, string fleetId )
        {
            // The fleet is checked first, so an unknown fleet throws before the worker is looked
            // up.
            DeadlineWorkerFleet fleet = GetFleet( fleetId );
            if( !Slaves.SlaveExists( workerName ) )
            {
                throw new UserResourceNotFoundException( "There is no worker '" + workerName + "'." );
            }
            SlaveSettings settings = Slaves.GetSlaveSettings( workerName );
            // Registering again into the same fleet is allowed and reapplies that fleet's
            // settings.
            if( !string.IsNullOrEmpty( settings.WorkerFleetId ) && settings.WorkerFleetId != fleetId )
            {
                throw new InvalidOperationException( "Worker '" + workerName + "' is registered in fleet '" + settings.WorkerFleetId + "'." );
            }
            settings.WorkerFleetId = fleetId;
            // This also saves the settings, which is what stores the new fleet id.
            ApplyCommonWorkerSettings( settings, fleet.CommonWorkerSettings );
        }

        /// <summary>
        /// Takes the worker out of its fleet; a stop type other than None queues the worker's after-task action.
        /// </summary>
        public void DeregisterWorker( string workerName, WorkerStopType stopType )
        {
            SlaveSettings settings = Slaves.GetSlaveSettings( workerName );
            if( string.IsNullOrEmpty( settings.WorkerFleetId ) )
            {
                throw new InvalidOperationException( "Worker '" + workerName + "' is registered in no fleet." );
            }
            // Pools and groups the fleet gave stay with the worker.
            settings.WorkerFleetId = null;
            // Saved before the command is queued, so the worker is out of the fleet even if
            // queuing fails.
            Slaves.SaveSlaveSettings( settings );
            if( stopType != WorkerStopType.None )
            {
                // The command text is "SetLastTaskAction " followed by the name of the enum
                // member.
                m_dataController.RemoteCommandStorage.SubmitRemoteCommand( new RemoteCommandModel { SlaveName = workerName, Command = "SetLastTaskAction " + stopType } );
            }
        }

        public void BatchDeregisterWorkers( List<string> workerNames, WorkerStopType stopType, out List<DeregisterWorkerResult> successful, out List<DeregisterWorkerResult> failed )
        {
            successful = new List<DeregisterWorkerResult>();
            failed = new List<DeregisterWorkerResult>();
            // A null list gives two empty result lists.
            foreach( string name in workerNames ?? new List<string>() )
            {
                try
                {
                    DeregisterWorker( name, stopType );
                    successful.Add( new DeregisterWorkerResult { WorkerName = name, Message = "Worker " + name + " was deregistered successfully" } );
                }
                catch( InvalidOperationException e )
                {
                    failed.Add( new DeregisterWorkerResult { WorkerName = name, Message = e.Message } );
                }
            }
        }

        private DeadlineWorkerFleet GetFleet( string fleetId )
        {
            // A null id is looked up as "", so it ends in the not-found exception.
            return m_fleets.Get( fleetId ?? "" ) ?? throw new UserResourceNotFoundException( "There is no fleet '" + fleetId + "'." );
        }

        /// <summary>
        /// Reads, changes and saves the whole fleet document.
        /// </summary>
        private void UpdateFleet( string fleetId, Action<DeadlineWorkerFleet> update )
        {
            DeadlineWorkerFleet fleet = GetFleet( fleetId );
            update( fleet );
            m_fleets.Save( fleetId, fleet );
        }

        private IEnumerable<SlaveSettings> FleetWorkers( string fleetId )
        {
            // Reads the settings of every worker, so the cost grows with the repository's worker
            // count.
            return Slaves.GetSlaveNames().Select( n => Slaves.GetSlaveSettings( n ) ).Where( s => s.WorkerFleetId == fleetId );
        }

        private void ApplyCommonWorkerSettings( SlaveSettings settings, ICommonWorkerSettings common )
        {
            // Null settings or a null list keep what the worker has. An empty list gives an empty
            // array and clears them.
            settings.Pools = common?.Pools?.ToArray() ?? settings.Pools;
            settings.Groups = common?.Groups?.ToArray() ?? settings.Groups;
            // Saves even when nothing changed; RegisterWorker relies on this to store the fleet
            // id.
            Slaves.SaveSlaveSettings( settings );
        }
    }
}
