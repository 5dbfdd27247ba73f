using System;

namespace Deadline.ProxyServer.API.ServiceModels.CommonModels
{
    /// <summary>
    /// A span of time; a purge removes what is older than its end.
    /// </summary>
    public class DateTimeModel
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
