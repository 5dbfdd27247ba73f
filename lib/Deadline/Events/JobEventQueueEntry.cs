using System;

namespace Deadline.Events
{
    /// <summary>
    /// A job event (such as "OnJobSubmitted") waiting for the event plugins to handle it.
    /// </summary>
    public class JobEventQueueEntry
    {
        public string ID { get; set; } = "";
        public string JobID { get; set; } = "";
        public string EventType { get; set; } = "";
        public DateTime DateTime { get; set; } = DateTime.Now;
    }
}
