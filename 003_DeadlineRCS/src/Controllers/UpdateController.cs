/*
 * Forwards POST /rcs/v1/update bodies that pass validation to the update server on the RCSManager
 * instance and returns its reply, or null when validation fails.
 */
using System.Threading.Tasks;
using Deadline.RCS;
using Deadline.RemoteConnectionServer.SerializationModel.Update;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    public class UpdateController : BaseController
    {
        [Route("update"), HttpPost]
        public async Task<UpdateResponse?> UpdateAsync([FromBody] UpdateRequest? updateRequest)
        {
            if (await IsValidRequestAsync(updateRequest))
            {
                return RCSManager.GetInstance().UpdateServer.HandleRequest(updateRequest);
            }

            return null;
        }
    }
}
