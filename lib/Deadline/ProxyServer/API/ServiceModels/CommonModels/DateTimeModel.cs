using System;

namespace Deadline.ProxyServer.API.ServiceModels.CommonModels
{
    /// <summary>
    /// A time range, both ends included; an end left unset is open. A cut-off ("older than") is the range's end.
    /// </summary>
    public class DateTimeModel
    {
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MinValue;

        public bool Contains( DateTime time )
        {
            return time >= StartDate && ( EndDate == DateTime.MinValue || time <= EndDate );
        }
    }
}
