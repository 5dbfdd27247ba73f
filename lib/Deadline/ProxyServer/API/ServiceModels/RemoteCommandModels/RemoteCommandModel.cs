using System;

namespace Deadline.ProxyServer.API.ServiceModels.RemoteCommandModels
{
    /// <summary>
    /// A command queued for a worker, which takes it before ExpireTime.
    /// </summary>
    public class RemoteCommandModel
    {
        public string ID { get; set; } = "";
        public string SlaveName { get; set; } = "";
        public string Command { get; set; } = "";
        public DateTime SubmitTime { get; set; }
        public DateTime ExpireTime { get; set; }
    }
}
