/*
 * Maps cloud region and cloud instance operations under /db/clouds onto LegacyService, one call
 * per action, with the result returned unchanged. Batched reads pair a body list of IDs with
 * invalidateCache and transactionID from the query string. Single-item reads take their key from
 * the route or the query. Saves and deletes return the service's bool, and region and instance
 * routes sit side by side under the same prefix.
 */
using Deadline.Cloud;
using Deadline.ProxyServer.API.ServiceModels;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/clouds")]
    public class CloudsController : BaseLegacyController
    {
        /// <summary>
        /// The ID list is passed as the first service argument. For example, POST
        /// /db/clouds/regions?invalidateCache=true&amp;transactionID=t1 with ["a","b"] hands
        /// ["a","b"], true and "t1" to the service in that order.
        /// </summary>
        [Route("regions")]
        [HttpPost]
        public DataBatch<CloudRegion> GetCloudRegions(bool invalidateCache, string transactionID, [FromBody] string[] cloudIDs)
        {
            return LegacyService.GetCloudRegions(cloudIDs, invalidateCache, transactionID);
        }

        /// <summary>
        /// Binds a single ID from the route; only invalidateCache comes from the query.
        /// </summary>
        [Route("{cloudID}")]
        [HttpGet]
        public CloudRegion GetCloudRegion(string cloudID, bool invalidateCache)
        {
            // The {cloudID} template sits beside literal routes such as names. Routing gives the
            // literal segment precedence, so GET /db/clouds/names reaches GetCloudRegionNames, not
            // this action.
            return LegacyService.GetCloudRegion(cloudID, invalidateCache);
        }

        [Route("region/byname/{cloudName}")]
        [HttpGet]
        public CloudRegion GetCloudRegionByName(string cloudName)
        {
            return LegacyService.GetCloudRegionByName(cloudName);
        }

        [Route("region/save")]
        [HttpPost]
        public bool SaveCloudRegion([FromBody] CloudRegion cloudRegion)
        {
            return LegacyService.SaveCloudRegion(cloudRegion);
        }

        [Route("regions/save")]
        [HttpPost]
        public bool SaveCloudRegions([FromBody] CloudRegion[] cloudRegions)
        {
            return LegacyService.SaveCloudRegions(cloudRegions);
        }

        /// <summary>
        /// The body here holds region names, while GetCloudRegion and CloudRegionExists key on an
        /// ID from the path.
        /// </summary>
        [Route("regions/delete")]
        [HttpPost]
        public bool DeleteCloudRegions([FromBody] string[] cloudRegionNames)
        {
            return LegacyService.DeleteCloudRegions(cloudRegionNames);
        }

        [Route("exist/{cloudID}")]
        [HttpGet]
        public bool CloudRegionExists(string cloudID)
        {
            return LegacyService.CloudRegionExists(cloudID);
        }

        [Route("instance")]
        [HttpPost]
        public DataBatch<CloudInstance> GetCloudInstances(bool invalidateCache, string transactionID, [FromBody] string[] vmInstanceIDs)
        {
            return LegacyService.GetCloudInstances(vmInstanceIDs, invalidateCache, transactionID);
        }

        /// <summary>
        /// status is bound from the query string by the enum's name or its numeric value, and this
        /// lookup has no cache flag.
        /// </summary>
        [Route("instance/bystatus")]
        [HttpGet]
        public DataBatch<CloudInstance> GetCloudInstancesByStatus(InstanceStatus status, string transactionID)
        {
            return LegacyService.GetCloudInstancesByStatus(status, transactionID);
        }

        /// <summary>
        /// The GroupMapping object is read from the body and transactionID from the query.
        /// </summary>
        [Route("instance/bymapping")]
        [HttpPost]
        public DataBatch<CloudInstance> GetCloudInstancesByMapping(string transactionID, [FromBody] GroupMapping mapping)
        {
            return LegacyService.GetCloudInstancesByMapping(mapping, transactionID);
        }

        /// <summary>
        /// Returns one CloudInstance for the host name in the query, not a batch.
        /// </summary>
        [Route("instance/byhostname")]
        [HttpGet]
        public CloudInstance GetCloudInstancesByHostName(string hostname)
        {
            return LegacyService.GetCloudInstancesByHostName(hostname);
        }

        [Route("instance/delete")]
        [HttpPost]
        public bool DeleteCloudInstances([FromBody] string[] vmInstanceIDs)
        {
            return LegacyService.DeleteCloudInstances(vmInstanceIDs);
        }

        [Route("instance/save")]
        [HttpPost]
        public bool SaveCloudInstances([FromBody] CloudInstance[] cloudInstances)
        {
            return LegacyService.SaveCloudInstances(cloudInstances);
        }

        [Route("names")]
        [HttpGet]
        public DataBatch<string> GetCloudRegionNames(bool invalidateCache, string transactionID)
        {
            return LegacyService.GetCloudRegionNames(invalidateCache, transactionID);
        }
    }
}
