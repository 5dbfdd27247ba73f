/*
 * Exposes balancer records under /db/balancers as HTTP endpoints. Each action hands its bound
 * arguments straight to LegacyService and returns that call's result as the response body. Most
 * reads take an invalidateCache flag from the query string, and the batched ones also take a
 * transactionID there, with any name list read from the JSON body. Writes and deletes return the
 * service's bool.
 */
using Deadline.Balancer;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.BalancerModels;
using Deadline.Reports;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/balancers")]
    public class BalancersController : BaseLegacyController
    {
        /// <summary>
        /// POST rather than GET lets the list of balancer names travel in the request body. The
        /// route resolves to /db/balancers/infosettings.
        /// </summary>
        [Route("infosettings")]
        [HttpPost]
        public DataBatch<BalancerInfoSettings> GetBalancerInfoSettings(bool invalidateCache, string transactionID, [FromBody] string[] balancerNames)
        {
            // The service takes the names first, ahead of invalidateCache and transactionID, so
            // its argument order differs from the action's own parameters.
            return LegacyService.GetBalancerInfoSettings(balancerNames, invalidateCache, transactionID);
        }

        /// <summary>
        /// The model has no [FromBody], but [ApiController] infers the body as its source because
        /// it is a complex type. Whatever the service returns, null included, is sent back.
        /// </summary>
        [Route("modified")]
        [HttpPost]
        public ModifiedBalancersModel? GetModifiedBalancers(ModifiedBalancersModel? modifiedBalancersModel)
        {
            return LegacyService.GetModifiedBalancers(modifiedBalancersModel);
        }

        [Route("names")]
        [HttpGet]
        public DataBatch<string> GetBalancerNames(bool invalidateCache, string transactionID)
        {
            return LegacyService.GetBalancerNames(invalidateCache, transactionID);
        }

        [Route("infos")]
        [HttpPost]
        public DataBatch<BalancerInfo> GetBalancerInfos(bool invalidateCache, string transactionID, [FromBody] string[] balancerNames)
        {
            return LegacyService.GetBalancerInfos(balancerNames, invalidateCache, transactionID);
        }

        /// <summary>
        /// The same body inference as in GetModifiedBalancers applies to this BalancerInfo array.
        /// </summary>
        [Route("infos/save")]
        [HttpPost]
        public bool SaveBalancerInfos(BalancerInfo[] balancerInfo)
        {
            return LegacyService.SaveBalancerInfos(balancerInfo);
        }

        /// <summary>
        /// balancerName and maxEntries come from the query string and the entries from the body.
        /// The service receives the entries first.
        /// </summary>
        [Route("history")]
        [HttpPost]
        public bool AddBalancerHistoryEntries(string balancerName, int maxEntries, [FromBody] HistoryEntry[] historyEntries)
        {
            return LegacyService.AddBalancerHistoryEntries(historyEntries, balancerName, maxEntries);
        }

        [Route("settings")]
        [HttpPost]
        public DataBatch<BalancerSettings> GetBalancerSettingsList(bool invalidateCache, string transactionID, [FromBody] string[] balancerNames)
        {
            return LegacyService.GetBalancerSettingsList(balancerNames, invalidateCache, transactionID);
        }

        /// <summary>
        /// Takes no name list and returns a single settings object, or null when the service gives
        /// none.
        /// </summary>
        [Route("settings/primary")]
        [HttpGet]
        public BalancerSettings? GetPrimaryBalancerSettings(bool invalidateCache)
        {
            return LegacyService.GetPrimaryBalancerSettings(invalidateCache);
        }

        [Route("settings/save")]
        [HttpPost]
        public bool SaveBalancerSettings([FromBody] BalancerSettings[] balancerSettings)
        {
            return LegacyService.SaveBalancerSettings(balancerSettings);
        }

        [Route("settings/delete")]
        [HttpPost]
        public bool DeleteBalancers([FromBody] string[] balancerNames)
        {
            return LegacyService.DeleteBalancers(balancerNames);
        }

        /// <summary>
        /// balancerName comes from the last path segment, so GET /db/balancers/reports/Main passes
        /// "Main".
        /// </summary>
        [Route("reports/{balancerName}")]
        [HttpGet]
        public HistoryCollection GetBalancerReports(string balancerName)
        {
            return LegacyService.GetBalancerReports(balancerName);
        }
    }
}
