/*
 * Maps statistics storage operations (repository, slave, active-slave and job entries, plus custom
 * stats reports) onto HTTP endpoints under /db/statistics. Each action forwards its bound
 * arguments to the matching LegacyService method and returns the result as is. Time-bounded reads
 * and deletes take a DateTimeModel in the JSON body, which is why reads of that kind use POST, and
 * transactionID comes from the query string. The region markers only group actions by verb and
 * have no effect on routing.
 */
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.CommonModels;
using Deadline.Statistics;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using System;


namespace DeadlineRCS.LegacyControllers.DataBase
{
    /// <summary>
    /// All routes are absolute under /db/statistics. With [ApiController], a body that fails to
    /// deserialize gets a 400 reply before any service call.
    /// </summary>
    [ApiController]
    [Route("/db/statistics")]
    public class StatisticsController : BaseLegacyController
    {
        #region Statistics

        #region POST

        /// <summary>
        /// The DateTimeModel from the body is passed on unchanged, and the service decides which
        /// repository entries it selects.
        /// </summary>
        [Route("repository/delete")]
        [HttpPost]
        public Boolean DeleteOldRepositoryStats([FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.DeleteOldRepositoryStats(dateTimeModel));
        }

        /// <summary>
        /// A single statistics object is posted, and the service's Boolean result is returned
        /// directly.
        /// </summary>
        [Route("active/slave/save")]
        [HttpPost]
        public Boolean SaveActiveSlaveStatistics([FromBody] ActiveSlaveStatistics stats)
        {

            return (LegacyService.SaveActiveSlaveStatistics(stats));
        }

        [Route("slave/delte")]
        [HttpPost]
        public Boolean DeleteOldSlaveStats([FromBody] DateTimeModel dateTimeModel)
        {

            return (LegacyService.DeleteOldSlaveStats(dateTimeModel));
        }

        [Route("job/save")]
        [HttpPost]
        public Boolean SaveJobEntry([FromBody] JobEntry jobEntry)
        {
            return (LegacyService.SaveJobEntry(jobEntry));
        }

        /// <summary>
        /// This action follows the same shape as the other delete actions: a DateTimeModel body in
        /// and a Boolean out.
        /// </summary>
        [Route("active/slave/delete")]
        [HttpPost]
        public Boolean DeleteOldActiveSlaveStatistics([FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.DeleteOldActiveSlaveStatistics(dateTimeModel));
        }

        /// <summary>
        /// This route and active/slave both return ActiveSlaveStatistics. This one selects by slave
        /// names in the body, and that one selects by a DateTimeModel.
        /// </summary>
        [Route("active/names/slave")]
        [HttpPost]
        public DataBatch<ActiveSlaveStatistics> PostGetActiveSlaveStatistics(String transactionID, [FromBody] String[] slaveNames)
        {
            return (LegacyService.PostGetActiveSlaveStatistics(slaveNames, transactionID));
        }

        [Route("active/slave")]
        [HttpPost]
        public DataBatch<ActiveSlaveStatistics> GetActiveSlaveStatistics(String transactionID, [FromBody]DateTimeModel dateTimeModel)
        {
            return (LegacyService.GetActiveSlaveStatistics(dateTimeModel, transactionID));
        }

        /// <summary>
        /// transactionID comes from the query string and the DateTimeModel from the body. The
        /// service receives the model first.
        /// </summary>
        [Route("job")]
        [HttpPost]
        public DataBatch<JobEntry> GetJobStats(String transactionID, [FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.GetJobStats(dateTimeModel, transactionID));
        }

        [Route("job/delete")]
        [HttpPost]
        public Boolean DeleteOldJobStats([FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.DeleteOldJobStats(dateTimeModel));
        }

        [Route("repository/save")]
        [HttpPost]
        public Boolean SaveRepositoryEntry([FromBody] RepositoryEntry repoEntry)
        {
            return (LegacyService.SaveRepositoryEntry(repoEntry));
        }

        /// <summary>
        /// Each item in the returned batch is a SlaveEntryCollection rather than a single entry.
        /// </summary>
        [Route("slave")]
        [HttpPost]
        public DataBatch<SlaveEntryCollection> GetSlaveStats(String transactionID, [FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.GetSlaveStats(dateTimeModel, transactionID));
        }

        [Route("slave/save")]
        [HttpPost]
        public Boolean SaveSlaveEntries([FromBody] SlaveEntry[] slaveEntries)
        {
            return (LegacyService.SaveSlaveEntries(slaveEntries));
        }


        /// <summary>
        /// POST and GET share the path /db/statistics/report, and the verb selects the action. POST
        /// sends the wanted report names in the body, and GET takes no names.
        /// </summary>
        [Route("report")]
        [HttpPost]
        public DataBatch<CustomStatsReportInfo> GetStatsReports(String transactionID, [FromBody] String[] reportNames)
        {
            return (LegacyService.GetStatsReports(reportNames, transactionID));
        }

        #endregion POST
        #region GET

        /// <summary>
        /// Only transactionID is read, from the query string, and it is forwarded to a separate
        /// service method.
        /// </summary>
        [Route("report")]
        [HttpGet]
        public DataBatch<CustomStatsReportInfo> GetStatsReportsWithEmptyParams(String transactionID)
        {
            return (LegacyService.GetStatsReportsWithEmptyParams(transactionID));
        }

        #endregion GET
        #region POST

        [Route("report/delete")]
        [HttpPost]
        public Boolean DeleteStatsReports([FromBody] String[] reportNames)
        {
            return (LegacyService.DeleteStatsReports(reportNames));
        }

        #endregion POST

        #region GET
        /// <summary>
        /// transactionID is the only input and is passed through unchanged.
        /// </summary>
        [Route("report/names")]
        [HttpGet]
        public DataBatch<string> GetStatsReportNames(string transactionID )
        {
            return (LegacyService.GetStatsReportNames( transactionID));
        }

        #endregion GET

        #region POST

        /// <summary>
        /// An array of reports is posted at once, and the service's single Boolean covers the whole
        /// batch.
        /// </summary>
        [Route("report/save")]
        [HttpPost]
        public Boolean SaveStatsReports([FromBody] CustomStatsReportInfo[] csrInfos)
        {

            return (LegacyService.SaveStatsReports(csrInfos));
        }

        /// <summary>
        /// This read uses POST like the other DateTimeModel reads, so that the model can travel in
        /// the body.
        /// </summary>
        [Route("repository")]
        [HttpPost]
        public DataBatch<RepositoryEntry> GetRepositoryStats(String transactionID, [FromBody] DateTimeModel dateTimeModel)
        {
            return (LegacyService.GetRepositoryStats(dateTimeModel, transactionID));
        }
        #endregion POST

        #endregion Statistics
    }
}
