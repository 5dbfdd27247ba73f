using System.Collections.Generic;

using Deadline.Models.Autoscaling;
using Deadline.RemoteConnectionServer.SerializationModel.Common;

namespace Deadline.RemoteConnectionServer.SerializationModel.AutoScaling
{
    /// <summary>
    /// An autoscaling request; Validate names each required value that it lacks.
    /// </summary>
    public class AutoscalingRequest : IValidatable
    {
        /// <summary>
        /// The base requires nothing. Each override adds one message per missing value to the list.
        /// </summary>
        public virtual void Validate( ref List<string> validationResults )
        {
        }

        protected static void Require( List<string> validationResults, object value, string name )
        {
            // Null and the empty string fail. Whitespace strings, empty lists and objects with
            // default fields pass.
            if( value == null || value as string == "" )
            {
                validationResults.Add( name + " is required." );
            }
        }
    }

    public class MessageResponse
    {
        public string Message { get; set; }
    }

    public class RegisterWorkerRequest : AutoscalingRequest
    {
        public string WorkerName { get; set; }
        public string WorkerFleetId { get; set; }

        /// <summary>
        /// Only WorkerFleetId is checked, so WorkerName may be absent.
        /// </summary>
        public override void Validate( ref List<string> validationResults ) => Require( validationResults, WorkerFleetId, "WorkerFleetId" );
    }

    public class RegisterWorkerResponse : MessageResponse
    {
    }

    /// <summary>
    /// No override, so any DeregisterWorkerRequest passes validation.
    /// </summary>
    public class DeregisterWorkerRequest : AutoscalingRequest
    {
        public string WorkerName { get; set; }
        public WorkerStopType WorkerStopType { get; set; }
    }

    public class DeregisterWorkerResponse : MessageResponse
    {
        public string WorkerName { get; set; }
    }

    public class BatchDeregisterWorkersRequest : AutoscalingRequest
    {
        public List<string> WorkerNames { get; set; }
        public WorkerStopType WorkerStopType { get; set; }

        /// <summary>
        /// A null list fails, but an empty list passes.
        /// </summary>
        public override void Validate( ref List<string> validationResults ) => Require( validationResults, WorkerNames, "WorkerNames" );
    }

    public class BatchDeregisterWorkersResponse : MessageResponse
    {
        public List<DeregisterWorkerResponse> SuccessfulResponses { get; set; }
        public List<DeregisterWorkerResponse> FailedResponses { get; set; }
    }

    public class HttpLayerCommonWorkerSettings
    {
        public List<string> Groups { get; set; }
        public List<string> Pools { get; set; }
        public bool OverrideSchedulingMode { get; set; }
        public string SchedulingMode { get; set; }
        public List<string> UserSchedulingModeUsers { get; set; }
        public int TaskLimit { get; set; }
        public int NormalizedRenderTime { get; set; }
        public int NormalizedRenderTimeout { get; set; }
        public int ListeningPort { get; set; }
    }

    public class HttpLayerScaleSettings
    {
        public string ScalingPolicy { get; set; }
        public int Priority { get; set; }
        public int MinWorkers { get; set; }
        public int MaxWorkers { get; set; }
    }

    public class CreateFleetRequest : AutoscalingRequest
    {
        public string ClientToken { get; set; }
        public string FleetName { get; set; }
        public string FleetId { get; set; }
        public HttpLayerCommonWorkerSettings CommonWorkerSettings { get; set; }
        public HttpLayerScaleSettings ScaleSettings { get; set; }
        public Dictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// Each check adds its own message, so every missing value is reported in one pass.
        /// </summary>
        public override void Validate( ref List<string> validationResults )
        {
            Require( validationResults, ClientToken, "ClientToken" );
            Require( validationResults, FleetName, "FleetName" );
            Require( validationResults, CommonWorkerSettings, "CommonWorkerSettings" );
            Require( validationResults, ScaleSettings, "ScaleSettings" );
        }
    }

    public class CreateFleetResponse : MessageResponse
    {
        public string FleetId { get; set; }
    }

    public class DeleteFleetRequest : AutoscalingRequest
    {
        public string FleetId { get; set; }
    }

    public class DeleteFleetResponse : MessageResponse
    {
    }

    /// <summary>
    /// FleetId is inherited from DeleteFleetRequest, but this override checks ScaleSettings only
    /// and does not call the base.
    /// </summary>
    public class UpdateFleetScaleSettingsRequest : DeleteFleetRequest
    {
        public HttpLayerScaleSettings ScaleSettings { get; set; }

        public override void Validate( ref List<string> validationResults ) => Require( validationResults, ScaleSettings, "ScaleSettings" );
    }

    public class UpdateFleetScaleSettingsResponse : MessageResponse
    {
    }

    /// <summary>
    /// No override, so nothing here is required, not even FleetId or Metadata.
    /// </summary>
    public class UpdateFleetMetadataRequest : DeleteFleetRequest
    {
        public Dictionary<string, string> Metadata { get; set; }
    }

    public class UpdateFleetMetadataResponse : MessageResponse
    {
    }

    public class UpdateFleetCommonWorkerSettingsRequest : DeleteFleetRequest
    {
        public HttpLayerCommonWorkerSettings CommonWorkerSettings { get; set; }

        public override void Validate( ref List<string> validationResults ) => Require( validationResults, CommonWorkerSettings, "CommonWorkerSettings" );
    }

    public class UpdateFleetCommonWorkerSettingsResponse : MessageResponse
    {
    }

    public class GetFleetsRequest : AutoscalingRequest
    {
        public const int MaxResults = 100;

        public string NextToken { get; set; }
        public List<string> FleetIdFilters { get; set; }
        /// <summary>
        /// Nullable, so a request without MaxRecords can be told apart from one asking for 0.
        /// </summary>
        public int? MaxRecords { get; set; }
    }

    public class HttpLayerWorkerFleet
    {
        /// <summary>
        /// Values are read once when constructed. A later reassignment of the fleet's properties is
        /// not seen here.
        /// </summary>
        public HttpLayerWorkerFleet( IDeadlineWorkerFleet fleet )
        {
            (FleetId, FleetName, CommonWorkerSettings, ScaleSettings, Metadata) = (fleet.WorkerFleetId, fleet.Name, fleet.CommonWorkerSettings, fleet.ScaleSettings, fleet.Metadata);
        }

        public string FleetId { get; set; }
        public string FleetName { get; set; }
        public ICommonWorkerSettings CommonWorkerSettings { get; set; }
        public IScaleSettings ScaleSettings { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }

    public class GetFleetsResponse
    {
        public string NextToken { get; set; }
        public List<HttpLayerWorkerFleet> Results { get; set; }
    }

    /// <summary>
    /// Inherits NextToken, FleetIdFilters and MaxRecords, and its Validate accepts any request.
    /// </summary>
    public class GetFleetWorkersRequest : GetFleetsRequest
    {
        public string FleetId { get; set; }
        public List<string> OsFilters { get; set; }
        public List<string> StateFilters { get; set; }
        public List<string> VersionFilters { get; set; }
    }

    public class HttpLayerTruncWorkerInfo : TruncWorkerInfo
    {
        /// <summary>
        /// Takes Name, Status, OS and Version from the given worker info into this subtype.
        /// </summary>
        public HttpLayerTruncWorkerInfo( TruncWorkerInfo worker )
        {
            (Name, Status, OS, Version) = (worker.Name, worker.Status, worker.OS, worker.Version);
        }
    }

    public class GetFleetWorkersResponse
    {
        public string NextToken { get; set; }
        public List<HttpLayerTruncWorkerInfo> Results { get; set; }
    }
}
