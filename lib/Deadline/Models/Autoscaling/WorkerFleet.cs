/*
 * Models for autoscaling worker fleets: a fleet record with its id, name, client token hash,
 * worker settings, scale settings and metadata, plus the shapes of a fleet's worker listing, a
 * deregistration result and a stop type, and two exceptions for fleet requests. The fleet holds
 * its settings through the ICommonWorkerSettings and IScaleSettings interfaces, and the concrete
 * classes behind them take every property from the HTTP-layer types they extend.
 */
using System;
using System.Collections.Generic;

using Deadline.RemoteConnectionServer.SerializationModel.AutoScaling;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Deadline.Models.Autoscaling
{
    public interface ICommonWorkerSettings
    {
        List<string> Groups { get; set; }
        List<string> Pools { get; set; }
        bool OverrideSchedulingMode { get; set; }
        string SchedulingMode { get; set; }
        List<string> UserSchedulingModeUsers { get; set; }
        int TaskLimit { get; set; }
        int NormalizedRenderTime { get; set; }
        int NormalizedRenderTimeout { get; set; }
        int ListeningPort { get; set; }
    }

    /// <summary>
    /// The empty body compiles only because HttpLayerCommonWorkerSettings supplies public members
    /// matching each interface property, so a property added to the interface must also exist on
    /// that base type.
    /// </summary>
    public class CommonWorkerSettings : HttpLayerCommonWorkerSettings, ICommonWorkerSettings
    {
    }

    public interface IScaleSettings
    {
        string ScalingPolicy { get; set; }
        int Priority { get; set; }
        int MinWorkers { get; set; }
        int MaxWorkers { get; set; }
    }

    /// <summary>
    /// As with CommonWorkerSettings, HttpLayerScaleSettings must supply all four interface
    /// properties.
    /// </summary>
    public class ScaleSettings : HttpLayerScaleSettings, IScaleSettings
    {
    }

    public interface IDeadlineWorkerFleet
    {
        string WorkerFleetId { get; set; }
        string Name { get; set; }
        string ClientTokenSHA256 { get; set; }
        ICommonWorkerSettings CommonWorkerSettings { get; set; }
        IScaleSettings ScaleSettings { get; set; }
        Dictionary<string, string> Metadata { get; set; }
    }

    /// <summary>
    /// A fleet of workers that scales; its client token only as a hash. The settings start as objects that the
    /// database's JSON fills.
    /// </summary>
    public class DeadlineWorkerFleet : IDeadlineWorkerFleet
    {
        public string WorkerFleetId { get; set; }
        public string Name { get; set; }
        public string ClientTokenSHA256 { get; set; }
        /// <summary>
        /// Both settings start as fresh instances, so a newly built fleet has non-null settings for
        /// deserialized JSON to fill.
        /// </summary>
        public ICommonWorkerSettings CommonWorkerSettings { get; set; } = new CommonWorkerSettings();
        public IScaleSettings ScaleSettings { get; set; } = new ScaleSettings();
        /// <summary>
        /// Metadata has no initializer and stays null until it is set.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }
    }

    /// <summary>
    /// A fleet's worker as its listing shows it.
    /// </summary>
    public class TruncWorkerInfo
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string OS { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// StringEnumConverter makes Newtonsoft write and read member names such as "ShutdownMachine"
    /// instead of 0, 1 or 2, so renaming a member changes the JSON.
    /// </summary>
    [JsonConverter( typeof( StringEnumConverter ) )]
    public enum WorkerStopType
    {
        None,
        StopSlave,
        ShutdownMachine
    }

    public class DeregisterWorkerResult
    {
        public string WorkerName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A worker or fleet that does not exist.
    /// </summary>
    public class UserResourceNotFoundException : Exception
    {
        public UserResourceNotFoundException( string message ) : base( message )
        {
        }
    }

    /// <summary>
    /// A request that conflicts with the fleets there are.
    /// </summary>
    public class UserAutoscalingException : Exception
    {
        public UserAutoscalingException( string message ) : base( message )
        {
        }
    }
}
