/*
 * Exposes slave records, job states, reports, history, render stubs and the throttle queue as HTTP
 * endpoints under /db/slaves. Each action hands its bound arguments to the matching LegacyService
 * method inherited from BaseLegacyController and returns that method's result unchanged. No action
 * keeps state or checks its input itself, so nulls, empty arrays and duplicates reach the service
 * as sent. Name lists and model arrays come from the JSON body, while names, flags and
 * transactionID come from the query string or the route. Several actions pass the body array to
 * the service ahead of the query values.
 */
using System;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.SlaveModels;
using Deadline.Reports;
using Deadline.Slaves;
using Deadline.Statistics;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    /// <summary>
    /// Because of [ApiController], a request whose body or parameters fail to bind is answered with
    /// 400 before the action runs. The leading slash in the class route makes every action path
    /// absolute, for example GET /db/slaves/throttle/cleanup.
    /// </summary>
    [ApiController]
    [Route("/db/slaves")]
    public class SlavesController : BaseLegacyController
    {
        #region Slaves

        /// <summary>
        /// This action takes no arguments, so a plain GET is enough to run the service purge, and
        /// its Boolean result is returned as the response body.
        /// </summary>
        [Route("throttle/cleanup")]
        [HttpGet]
        public Boolean PurgeTimedOutThrottleQueueSlaves()
        {
            return (LegacyService.PurgeTimedOutThrottleQueueSlaves());
        }

        /// <summary>
        /// transactionID is read from the query string and passed through unchanged; when it is
        /// absent it binds to null.
        /// </summary>
        [Route("renderstubs/request")]
        [HttpGet]
        public DataBatch<LicensedMachineStub> GetLicensedMachineStubs(String transactionID)
        {
            return (LegacyService.GetLicensedMachineStubs(transactionID));
        }


        /// <summary>
        /// The enum binds from the query string by name or by numeric value. A missing status binds
        /// to the enum's default value instead of failing.
        /// </summary>
        [Route("status")]
        [HttpGet]
        public Int32 GetSlavesInState(SlaveStatus status)
        {
            return (LegacyService.SlavesInState(status));
        }


        /// <summary>
        /// A missing invalidateCache binds to false, so GET /db/slaves/names?transactionID=t passes
        /// false, "t" to the service.
        /// </summary>
        [Route("names")]
        [HttpGet]
        public DataBatch<String> GetSlaveNames(Boolean invalidateCache, String transactionID )
        {
            return (LegacyService.GetSlaveNames(invalidateCache, transactionID) );
        }


        /// <summary>
        /// POST is used so that the list of names travels in the body. The service receives
        /// slaveNames first, then the query values fields, invalidateCache and transactionID.
        /// </summary>
        [Route("infos")]
        [HttpPost]
        public DataBatch<SlaveInfo> GetSlaveInfos(String fields, Boolean invalidateCache, String transactionID,[FromBody] String[] slaveNames)
        {
            return (LegacyService.GetSlaveInfos( slaveNames, fields, invalidateCache, transactionID));
        }

        /// <summary>
        /// The same model type is both the request body and the reply, and transactionID comes from
        /// the query string.
        /// </summary>
        [Route("modified")]
        [HttpPost]
        public ModifiedSlaveInfoModel GetModifiedSlaves(String transactionID, [FromBody] ModifiedSlaveInfoModel data)
        {
            return (LegacyService.GetModifiedSlaveInfoSettings(data, transactionID));
        }


        /// <summary>
        /// infoFields and settingsFields are two separate query values that are forwarded as two
        /// separate arguments, after the body's slaveNames.
        /// </summary>
        [Route("infosettings")]
        [HttpPost]
        public DataBatch<SlaveInfoSettings> GetSlaveInfoSettings(String infoFields, String settingsFields, Boolean invalidateCache, String transactionID, [FromBody] String[] slaveNames)
        {
            return (LegacyService.GetSlaveInfoSettings(slaveNames, infoFields, settingsFields, invalidateCache, transactionID));
        }

        [Route("settings")]
        [HttpPost]
        public DataBatch<SlaveSettings> GetSlaveSettingsList(String fields, Boolean invalidateCache, String transactionID, [FromBody] String[] slaveNames)
        {
            return (LegacyService.GetSlaveSettingsList(slaveNames, fields, invalidateCache, transactionID));
        }

        [Route("info/save")]
        [HttpPost]
        public Boolean SaveSlaveInfos([FromBody] SlaveInfo[] slaveInfos)
        {
            return (LegacyService.SaveSlaveInfos(slaveInfos));
        }

        [Route("job/state/delete")]
        [HttpPost]
        public Boolean DeleteSlaveJobState([FromBody] String[] slaveIds)
        {
            return (LegacyService.DeleteSlaveJobState(slaveIds));
        }

        /// <summary>
        /// jobID is not a method parameter, so it is read straight from the query string. The
        /// service receives taskIDs from the body first, then slaveID and jobID.
        /// </summary>
        [Route("jobs/state/save")]
        [HttpPost]
        public Boolean SaveSlaveJobState(String slaveID, [FromBody] String[] taskIDs)
        {
            // The query value converts to null when jobID is absent. If jobID is repeated, the
            // values are joined with commas, so "?jobID=a&jobID=b" yields "a,b".
            String jobID = Request.Query[nameof(jobID)];

            return (LegacyService.SaveSlaveJobState(taskIDs, slaveID, jobID));
        }

        /// <summary>
        /// machineName comes from the query string and is passed ahead of the body's slaveNames.
        /// </summary>
        [Route("renderstubs/remove")]
        [HttpPost]
        public bool ReturnRenderingStub(String machineName, [FromBody] String[] slaveNames)
        {
            return LegacyService.ReturnRenderingStub(machineName, slaveNames);
        }


        /// <summary>
        /// The service's argument order differs from the action's: slaveNames comes before isUBL. A
        /// missing isUBL binds to false.
        /// </summary>
        [Route("renderstubs/upsert")]
        [HttpPost]
        public bool EnsureRenderingStub(String machineName, Boolean isUBL, [FromBody] String[] slaveNames)
        {
            return LegacyService.EnsureRenderingStub(machineName, slaveNames, isUBL);
        }

        [Route("reports/save")]
        [HttpPost]
        public Boolean AddSlaveReport([FromBody] SlaveReportModel data)
        {
            return (LegacyService.AddSlaveReport(data));
        }

        /// <summary>
        /// slaveName is taken from the last path segment, so /db/slaves/throttle/remove/abc passes
        /// "abc".
        /// </summary>
        [Route("throttle/remove/{slaveName}")]
        [HttpGet]
        public Boolean RemoveSlaveFromThrottleQueue(String slaveName)
        {
            return (LegacyService.RemoveSlaveFromThrottleQueue(slaveName));
        }

        [Route("reports/ids")]
        [HttpGet]
        public DataBatch<String> GetSlaveReportsIds(String transactionID)
        {
            return (LegacyService.GetSlaveReportIds(transactionID));
        }

        /// <summary>
        /// The body's slaveIds are passed first and the query's transactionID second.
        /// </summary>
        [Route("job/state")]
        [HttpPost]
        public DataBatch<SlaveJobState> GetSlaveJobStates(String transactionID, [FromBody] String[] slaveIds)
        {
            return (LegacyService.GetSlaveJobStates(slaveIds, transactionID));
        }

        [Route("reports/collection/delete")]
        [HttpPost]
        public Boolean DeleteSlaveReportCollection([FromBody] String[] slaveIDs)
        {
            return (LegacyService.DeleteSlaveReportCollection(slaveIDs));
        }

        /// <summary>
        /// The reports array from the body is passed ahead of slaveID, which comes from the query
        /// string.
        /// </summary>
        [Route("reports/delete")]
        [HttpPost]
        public Boolean DeleteSlaveReports(String slaveID, [FromBody] Report[] reports)
        {
            return (LegacyService.DeleteSlaveReports(reports, slaveID));
        }

        [Route("settings/save")]
        [HttpPost]
        public Boolean SaveSlaveSettings([FromBody] SlaveSettings[] settings)
        {
            return (LegacyService.SaveSlaveSettings(settings));
        }


        /// <summary>
        /// Like the other throttle routes, the slave name is a path segment and the request has no
        /// body.
        /// </summary>
        [Route("throttle/request/{slaveName}")]
        [HttpGet]
        public Boolean RequestStartFromThrottleQueue(String slaveName)
        {
            return (LegacyService.RequestStartFromThrottleQueue( slaveName));
        }

        [Route("throttle/update/{slaveName}")]
        [HttpGet]
        public Boolean UpdateSlaveFromThrottleQueue(String slaveName)
        {
            return (LegacyService.UpdateSlaveInThrottleQueue( slaveName));
        }

        /// <summary>
        /// When isUBL is absent it binds to false, so the count requested is the one for false.
        /// </summary>
        [Route("renderstubs/count")]
        [HttpGet]
        public int GetRenderingMachineCount(bool isUBL)
        {
            return (LegacyService.GetRenderingMachineCount(isUBL));
        }

        /// <summary>
        /// slaveID comes from the path, and the single collection the service returns is sent back
        /// as is.
        /// </summary>
        [Route("report/{slaveID}")]
        [HttpGet]
        public SlaveReportCollection GetSlaveReport(String slaveID)
        {
            return (LegacyService.GetSlaveReport(slaveID));
        }

        [Route("reports")]
        [HttpPost]
        public DataBatch<SlaveReportCollection> GetSlaveReportsList(String transactionID, [FromBody] String[] slaveIDs)
        {
            return (LegacyService.GetSlaveReportsList(slaveIDs, transactionID));
        }

        [Route("pools/purge")]
        [HttpPost]
        public Boolean PurgePoolsFromSlaves([FromBody] String[] pools)
        {
            return (LegacyService.PurgePoolsFromSlaves(pools));
        }

        [Route("delete")]
        [HttpPost]
        public Boolean DeleteSlaves([FromBody] String[] slaveNames)
        {
            return (LegacyService.DeleteSlaves( slaveNames));
        }

        /// <summary>
        /// slaveName comes from the path, and the service's Boolean answer is returned directly.
        /// </summary>
        [Route("exist/{slaveName}")]
        [HttpGet]
        public Boolean SlaveExists(String slaveName)
        {
            return (LegacyService.SlaveExists( slaveName));
        }

        [Route("groups/purge")]
        [HttpPost]
        public Boolean PurgeGroupsFromSlaves([FromBody] String[] groups)
        {
            return (LegacyService.PurgeGroupsFromSlaves(groups));
        }

        /// <summary>
        /// maxEntries comes from the query string; if it is absent it binds to 0, and that value is
        /// passed on unchanged after the entries and slaveID.
        /// </summary>
        [Route("history/save")]
        [HttpPost]
        public Boolean AddSlaveHistoryEntries(String slaveID, Int32 maxEntries, [FromBody] HistoryEntry[] entries)
        {
            return (LegacyService.AddSlaveHistoryEntries(entries, slaveID, maxEntries));
        }

        [Route("history/{slaveID}")]
        [HttpGet]
        public HistoryCollection GetSlaveHistory(String slaveID)
        {
            return (LegacyService.GetSlaveHistory(slaveID));
        }

        #endregion Slaves
    }
}
