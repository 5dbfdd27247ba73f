/*
 * Takes a Report from the JSON body under /fs/slave and returns, through LegacyService, either
 * that report's log file name or its log text as a plain string.
 */
using Deadline.Reports;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.FileSystem
{
    [ApiController]
    [Route("/fs/slave")]
    public class SlavesControllers : BaseLegacyController
    {
        [Route("report/filename")]
        [HttpPost]
        public string GetSlaveReportLogFileName([FromBody] Report report)
        {
            return LegacyService.GetSlaveReportLogFileName(report);
        }

        [Route("report/log")]
        [HttpPost]
        public string GetSlaveReportLog([FromBody] Report report)
        {
            return LegacyService.GetSlaveReportLog(report);
        }
    }
}
