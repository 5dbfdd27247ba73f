namespace Deadline.Reports
{
    /// <summary>
    /// The reports of one job (its ID), oldest first.
    /// </summary>
    public class JobReportCollection
    {
        public string ID { get; set; } = "";
        public Report[] Reports { get; set; } = new Report[0];
    }
}
