using System.Collections.Generic;

namespace Deadline.Reports
{
    /// <summary>
    /// The reports that one worker made of itself, oldest first; its ID is the worker's name.
    /// </summary>
    public class SlaveReportCollection
    {
        public string ID { get; set; } = "";
        public List<Report> Reports { get; set; } = new List<Report>();
    }
}
