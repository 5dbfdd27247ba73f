/*
 * Serves Dash and AWS Portal data under /db/dash: portal and asset-server settings,
 * infrastructures keyed by stack name, fleet requests, fleet instances, fleet health and
 * asset-server info. Every action forwards its bound arguments to one LegacyService method and
 * returns its result, so caching, storage and validation all happen there. Infrastructures,
 * requests and instances each have a batched POST read, a single GET read, single and batched
 * saves, and a batched delete. The three "modified" GETs pass two client-supplied strings through
 * untouched.
 */
using Deadline.Dash;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline;
using Microsoft.AspNetCore.Mvc;
using DeadlineRCS.LegacyControllers.Base;
using Deadline.ProxyServer.DeadlineModels;
using Deadline.ProxyServer.API.ServiceModels.DashModels;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/dash")]
    public class DashController : BaseLegacyController
    {
        /// <summary>
        /// Returns one settings object, so only invalidateCache is bound, with no ID list or
        /// transactionID.
        /// </summary>
        [Route("dawsSettings")]
        [HttpGet]
        public AWSPortalSettings GetDAWSSettings(bool invalidateCache)
        {
            return LegacyService.GetDAWSSettings(invalidateCache);
        }

        [Route("dawsSettings/save")]
        [HttpPost]
        public bool SaveDAWSSettings([FromBody] AWSPortalSettings settings)
        {
            return LegacyService.SaveDAWSSettings(settings);
        }

        [Route("assetServerSettings/save")]
        [HttpPost]
        public bool SaveAssetServerSettings([FromBody] AssetServerSettings settings)
        {
            return LegacyService.SaveAssetServerSettings(settings);
        }

        [Route("assetServerSettings")]
        [HttpGet]
        public AssetServerSettings GetAssetServerSettings(bool invalidateCache)
        {
            return LegacyService.GetAssetServerSettings(invalidateCache);
        }

        /// <summary>
        /// For example, POST
        /// /db/dash/dashInfrastructures?invalidateCache=false&amp;transactionID=t1 with ["s1","s2"]
        /// hands ["s1","s2"], false and "t1" to the service in that order.
        /// </summary>
        [Route("dashInfrastructures")]
        [HttpPost]
        public DataBatch<AWSPortalInfrastructure> GetDashInfrastructures(bool invalidateCache, string transactionID, [FromBody] string[] stackNames)
        {
            return LegacyService.GetDashInfrastructures(stackNames, invalidateCache, transactionID);
        }

        /// <summary>
        /// The template has no slash before {stackName}, so the name is read from the rest of the
        /// same segment: GET /db/dash/dashInfrastructureMyStack binds stackName as "MyStack". A
        /// null from the service goes out as 204 No Content under ASP.NET Core's default
        /// formatters.
        /// </summary>
        [Route("dashInfrastructure{stackName}")]
        [HttpGet]
        public AWSPortalInfrastructure? GetDashInfrastructure(string stackName, bool invalidateCache)
        {
            return LegacyService.GetDashInfrastructure(stackName, invalidateCache);
        }

        /// <summary>
        /// The batched and single saves use separate routes and separate service calls: the plural
        /// path takes an array body, the singular one takes a single object.
        /// </summary>
        [Route("dashInfrastructures/save")]
        [HttpPost]
        public bool SaveDashInfrastructures([FromBody] AWSPortalInfrastructure[] dashInfrastructures)
        {
            return LegacyService.SaveDashInfrastructures(dashInfrastructures);
        }

        [Route("dashInfrastructure/save")]
        [HttpPost]
        public bool SaveDashInfrastructure([FromBody] AWSPortalInfrastructure dashInfrastructure)
        {
            return LegacyService.SaveDashInfrastructure(dashInfrastructure);
        }

        [Route("dashInfrastructures/delete")]
        [HttpPost]
        public bool DeleteDashInfrastructures([FromBody] string[] stackNames)
        {
            return LegacyService.DeleteDashInfrastructures(stackNames);
        }

        [Route("dashRequests")]
        [HttpPost]
        public DataBatch<DashFleetRequest> GetDashFleetRequests(bool invalidateCache, string transactionID, [FromBody] string[] requestIds)
        {
            return LegacyService.GetDashFleetRequests(requestIds, invalidateCache, transactionID);
        }

        /// <summary>
        /// This uses the same slash-less template, so /db/dash/dashRequestR1 binds requestID as
        /// "R1".
        /// </summary>
        [Route("dashRequest{requestID}")]
        [HttpGet]
        public DashFleetRequest? GetDashFleetRequest(string requestID, bool invalidateCache)
        {
            return LegacyService.GetDashFleetRequest(requestID, invalidateCache);
        }

        [Route("dashRequests/save")]
        [HttpPost]
        public bool SaveDashFleetRequests([FromBody] DashFleetRequest[] dashFleetRequests)
        {
            return LegacyService.SaveDashFleetRequests(dashFleetRequests);
        }

        [Route("dashRequest/save")]
        [HttpPost]
        public bool SaveDashFleetRequest([FromBody] DashFleetRequest dashFleetRequest)
        {
            return LegacyService.SaveDashFleetRequest(dashFleetRequest);
        }

        [Route("dashRequests/delete")]
        [HttpPost]
        public bool DeleteDashFleetRequests([FromBody] string[] requestIds)
        {
            return LegacyService.DeleteDashFleetRequests(requestIds);
        }

        [Route("dashInstances")]
        [HttpPost]
        public DataBatch<DashFleetInstance> GetDashInstances(bool invalidateCache, string transactionID, [FromBody] string[] instanceIDs)
        {
            return LegacyService.GetDashInstances(instanceIDs, invalidateCache, transactionID);
        }

        /// <summary>
        /// This uses the same slash-less template, so /db/dash/dashInstanceI1 binds instanceID as
        /// "I1".
        /// </summary>
        [Route("dashInstance{instanceID}")]
        [HttpGet]
        public DashFleetInstance? GetDashInstance(string instanceID, bool invalidateCache)
        {
            return LegacyService.GetDashInstance(instanceID, invalidateCache);
        }

        [Route("dashInstances/save")]
        [HttpPost]
        public bool SaveDashInstances([FromBody] DashFleetInstance[] dashInstances)
        {
            return LegacyService.SaveDashInstances(dashInstances);
        }

        [Route("dashInstance/save")]
        [HttpPost]
        public bool SaveDashInstance([FromBody] DashFleetInstance dashInstance)
        {
            return LegacyService.SaveDashInstance(dashInstance);
        }

        /// <summary>
        /// Unlike the other deletes, the IDs carry no explicit [FromBody], so their source comes
        /// from [ApiController] inference. A null array is forwarded to the service as is.
        /// </summary>
        [Route("dashInstances/delete")]
        [HttpPost]
        public bool DeleteDashInstances(string[]? instanceIDs)
        {
            return LegacyService.DeleteDashInstances(instanceIDs);
        }

        /// <summary>
        /// Shares its path with the GET below, and the HTTP method alone picks the action: POST
        /// writes fleet health, GET reads a summary.
        /// </summary>
        [Route("dashFleet/health")]
        [HttpPost]
        public bool UpdateDashFleetHealth([FromBody] RegionFleetsHealth regionFleetsHealth)
        {
            return LegacyService.UpdateDashFleetHealth(regionFleetsHealth);
        }

        /// <summary>
        /// region comes from the query string, and a null summary becomes 204 No Content.
        /// </summary>
        [Route("dashFleet/health")]
        [HttpGet]
        public FleetHealthStatusModel? GetFleetHealthSummary(string region)
        {
            return LegacyService.GetFleetHealthSummary(region);
        }

        /// <summary>
        /// lastAutoUpdate and lastDeletion are plain query strings that this action does not parse.
        /// The service decides how to read them, and the two routes below bind the same pair.
        /// </summary>
        [Route("dashInfrastructures/modified")]
        [HttpGet]
        public ModifiedInfrastructureModel? GetModifiedInfrastructures(string lastAutoUpdate, string lastDeletion)
        {
            return LegacyService.GetModifiedInfrastructures(lastAutoUpdate, lastDeletion);
        }

        [Route("dashRequests/modified")]
        [HttpGet]
        public ModifiedFleetRequestModel? GetModifiedRequests(string lastAutoUpdate, string lastDeletion)
        {
            return LegacyService.GetModifiedRequests(lastAutoUpdate, lastDeletion);
        }

        [Route("dashInstances/modified")]
        [HttpGet]
        public ModifiedFleetInstanceModel? GetModifiedInstances(string lastAutoUpdate, string lastDeletion)
        {
            return LegacyService.GetModifiedInstances(lastAutoUpdate, lastDeletion);
        }

        /// <summary>
        /// Asset-server info is read and saved like the settings pairs above: one object, with a
        /// cache flag on the read only.
        /// </summary>
        [Route("assetServerInfo")]
        [HttpGet]
        public AssetServerInfo? GetAssetServerInfo(bool invalidateCache)
        {
            return LegacyService.GetAssetServerInfo(invalidateCache);
        }

        [Route("assetServerInfo/save")]
        [HttpPost]
        public bool SaveAssetServerInfo([FromBody] AssetServerInfo info)
        {
            return LegacyService.SaveAssetServerInfo(info);
        }
    }
}
