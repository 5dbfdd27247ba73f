using Deadline.Reports;
using Deadline.Slaves;

namespace Deadline.ProxyServer.API.ServiceModels.SlaveModels
{
    /// <summary>
    /// A worker's info and settings together.
    /// </summary>
    public class SlaveInfoSettings
    {
        public SlaveInfo Info { get; set; }
        public SlaveSettings Settings { get; set; }
    }

    public class ModifiedSlaveInfoModel : ModifiedDocumentsModel<SlaveInfoSettings>
    {
    }

    /// <summary>
    /// A report that a worker makes of itself.
    /// </summary>
    public class SlaveReportModel
    {
        public string SlaveID { get; set; } = "";
        public Report Report { get; set; }
    }
}
