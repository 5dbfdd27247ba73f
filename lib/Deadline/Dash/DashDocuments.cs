using System;
using System.Collections.Generic;

using Deadline.StorageDB.MongoDB;

namespace Deadline.Dash
{
    /// <summary>
    /// The cloud portal's settings; a portal instance's Pulse becomes the primary only when they allow it.
    /// </summary>
    public class AWSPortalSettings : OpaqueDocument
    {
        public bool AllowAWSPortalPrimaryPulse { get; set; }
    }

    public class AssetServerSettings : OpaqueDocument
    {
    }

    public class AssetServerInfo : OpaqueDocument
    {
    }

    /// <summary>
    /// An infrastructure of the cloud portal, by its stack name.
    /// </summary>
    public class AWSPortalInfrastructure : OpaqueDocument, IStoredDocument
    {
        public string StackName { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => StackName;
    }

    /// <summary>
    /// A request for a fleet of instances, by its request ID.
    /// </summary>
    public class DashFleetRequest : OpaqueDocument, IStoredDocument
    {
        public string RequestID { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => RequestID;
    }

    /// <summary>
    /// An instance of a fleet, by its instance ID.
    /// </summary>
    public class DashFleetInstance : OpaqueDocument, IStoredDocument
    {
        public string InstanceID { get; set; } = "";

        public DateTime LastWriteTime { get; set; }

        string IStoredDocument.ID => InstanceID;
    }

    /// <summary>
    /// The health of a region's fleets: whether each fleet, by its ID, is healthy.
    /// </summary>
    public class RegionFleetsHealth
    {
        public string Region { get; set; } = "";

        public Dictionary<string, bool> Fleets { get; set; } = new Dictionary<string, bool>();

        public DateTime LastUpdate { get; set; }
    }
}
