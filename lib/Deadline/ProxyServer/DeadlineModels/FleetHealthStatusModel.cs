using System;
using System.Collections.Generic;

namespace Deadline.ProxyServer.DeadlineModels
{
    /// <summary>
    /// A region's fleet health in short: healthy when all its fleets are, and which are not.
    /// </summary>
    public class FleetHealthStatusModel
    {
        public string Region { get; set; } = "";

        public bool Healthy { get; set; }

        public List<string> UnhealthyFleets { get; set; } = new List<string>();

        public DateTime LastUpdate { get; set; }
    }
}
