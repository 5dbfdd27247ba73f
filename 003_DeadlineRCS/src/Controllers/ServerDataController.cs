/*
 * Exposes POST endpoints under /rcs/v1 to describe, save and delete server data records. Each
 * action first passes its body through IsValidRequestAsync and returns null when it fails. Valid
 * requests go to the inherited DataController, with records converted from DTOs to ServerData
 * before saving and back to DTOs when described.
 */
using System.Linq;
using System.Threading.Tasks;
using Deadline.Controllers;
using Deadline.RemoteConnectionServer.SerializationModel.ServerData;
using Deadline.Storage;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    public class ServerDataController : BaseController
    {
        [Route("describeServerData"), HttpPost]
        public async Task<DescribeServerDataResponse?> DescribeServerDataAsync([FromBody] DescribeServerDataRequest? describeServerDataRequest)
        {
            if (await IsValidRequestAsync(describeServerDataRequest))
            {
                return new DescribeServerDataResponse()
                {
                    ServerData = DataController.GetServerData(describeServerDataRequest?.ServerDataIds)
                                    ?.Select(x => x.ToDTO())
                                    .ToArray() ?? new ServerDataDto[]{}
                };
            }

            return null;
        }
        
        [Route("putServerData"), HttpPost]
        public async Task<PutServerDataResponse?> PutServerDataAsync([FromBody] PutServerDataRequest? putServerDataRequest)
        {
            if (await IsValidRequestAsync(putServerDataRequest))
            {
                return new PutServerDataResponse()
                {
                    PutResults = DataController.SaveServerData(putServerDataRequest?.ServerData?.Select(x => new ServerData(x)).ToArray() ?? new ServerData[]{})
                };
            }

            return null;
        }
        
        [Route("deleteServerData"), HttpPost]
        public async Task<DeleteServerDataResponse?> DeleteServerDataAsync([FromBody] DeleteServerDataRequest? deleteServerDataRequest)
        {
            if (await IsValidRequestAsync(deleteServerDataRequest))
            {
                // Missing ids become an empty array; DeletedCount reports whatever count
                // DeleteServerData returns.
                int deletionResult = DataController.DeleteServerData(deleteServerDataRequest?.ServerDataIds ?? new string[]{});
                return new DeleteServerDataResponse() { DeletedCount = deletionResult };
            }
            return null;
        }
    }
}
