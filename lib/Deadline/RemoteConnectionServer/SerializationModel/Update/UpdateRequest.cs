using System.Collections.Generic;

using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Jobs;
using Deadline.LimitGroups;
using Deadline.Pulses;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.Slaves;

namespace Deadline.RemoteConnectionServer.SerializationModel.Update
{
    /// <summary>
    /// A client's call for what changed: without a session id (or with one that expired) it starts a session
    /// and gets everything.
    /// </summary>
    public class UpdateRequest : IValidatable
    {
        public string SessionID { get; set; }

        public void Validate( ref List<string> validationResults )
        {
        }
    }

    /// <summary>
    /// What is new or changed since the session's last call, and the ids of what was deleted; the network
    /// settings only when they changed.
    /// </summary>
    public class UpdateResponse
    {
        public string SessionID { get; set; }

        public Job[] Jobs { get; set; }

        public string[] DeletedJobs { get; set; }

        public SlaveInfo[] Slaves { get; set; }

        public string[] DeletedSlaves { get; set; }

        public PulseInfoSettings[] Pulses { get; set; }

        public string[] DeletedPulses { get; set; }

        public BalancerInfoSettings[] Balancers { get; set; }

        public string[] DeletedBalancers { get; set; }

        public LimitGroup[] LimitGroups { get; set; }

        public string[] DeletedLimitGroups { get; set; }

        public DeadlineNetworkSettings NetworkSettings { get; set; }
    }
}
