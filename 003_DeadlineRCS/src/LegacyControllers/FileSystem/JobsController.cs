/*
 * Exposes legacy file-system job operations under /fs/job. Each action passes its query or JSON
 * body arguments straight to the matching LegacyService method and returns that result as the
 * response. Deleting or purging auxiliary folders uses GET with query parameters, while report,
 * requeue and archive calls are POSTs bound from the body.
 */
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Deadline.LegacySerializationModels;
using Deadline.Net;
using Deadline.DbSerializationModels;
using Deadline.ProxyServer.API.ServiceModels.Common;
using Deadline.DataControl.ModelObjectExtensions;
using Deadline.Serialization;
using Deadline.ProxyServer.API.ServiceModels.JobModels;
using Deadline.Models;
using Deadline.LegacySerializationModels.Configuration;
using Deadline.Reports;

namespace DeadlineRCS.LegacyControllers.FileSystem
{
    [ApiController]
    [Route("/fs/job")]
    public class JobsController : BaseLegacyController
    {
        [Route("auxiliaryFiles/purge/job")]
        [HttpGet]
        public bool DeleteJobAuxiliaryFolder(string alternativePath, string jobID)
        {
            return LegacyService.DeleteAuxiliaryJobFolder(alternativePath, jobID);
        }

        [Route("report/log")]
        [HttpPost]
        public string GetJobReportLog([FromBody] Report report)
        {
            return LegacyService.GetJobReportLog(report);

        }
        [Route("requeue/report")]
        [HttpPost]
        public bool UpdateRequeueReport([FromBody] JobReportModelFs data)
        {
            return LegacyService.UpdateRequeueReport(data);
        }

        [Route("report/filename")]
        [HttpPost]
        public string GetJobReportLogFileName([FromBody] Report report)
        {
            return LegacyService.GetJobReportLogFileName(report);
        }

        [Route("archive")]
        [HttpPost]
        public JobStreamModel ArchiveJobs([FromBody] Deadline.Jobs.Job[] jobs)
        {
            // The archive result is a JobStreamModel built by LegacyService rather than a plain
            // success flag.
            return LegacyService.ArchiveJobs(jobs);
        }

        [Route("auxiliaryFiles/purge")]
        [HttpGet]
        public JobAuxiliaryModel PurgeOldJobAuxiliaryFolders(string maximumEntries)
        {
            // maximumEntries arrives as a raw query string and is forwarded unparsed, so any
            // numeric reading of it happens in LegacyService.
            return LegacyService.PurgeOldJobAuxiliaryFolders(maximumEntries);
        }
    }
}
