using System;

namespace Deadline.Reports
{
    public enum ReportType
    {
        LogReport,
        ErrorReport,
        RequeueReport
    }

    /// <summary>
    /// What a render printed (log report), or why it failed (error report).
    /// </summary>
    public class Report
    {
        public string ID { get; set; } = "";
        public ReportType Type { get; set; }
        public string JobID { get; set; } = "";
        public int TaskID { get; set; } = -1;
        public string SlaveName { get; set; } = "";
        public string PluginName { get; set; } = "";
        public DateTime DateTime { get; set; } = DateTime.Now;
        public TimeSpan RenderTime { get; set; }
        public string Text { get; set; } = "";
    }
}
