/*
 * Exposes remote-command storage under /db/command: cleanup purges expired commands, submit stores
 * one, and get looks one up. Each action passes its input straight to the inherited LegacyService
 * and returns that result unchanged.
 */
using Deadline.ProxyServer.API.ServiceModels.RemoteCommandModels;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/command")]
    public class RemoteCommandsController : BaseLegacyController
    {
        [Route("cleanup")]
        [HttpGet]
        public bool PurgeExpiredRemoteCommands()
        {
            return LegacyService.PurgeExpiredRemoteCommands();
        }

        [Route("submit")]
        [HttpPost]
        public bool SubmitRemoteCommand([FromBody] RemoteCommandModel data)
        {
            return LegacyService.SubmitRemoteCommand(data);
        }

        /// <summary>
        /// get is a POST, so the lookup model travels in the JSON body rather than the query
        /// string.
        /// </summary>
        [Route("get")]
        [HttpPost]
        public string GetRemoteCommand([FromBody] RemoteCommandModel data)
        {
            return LegacyService.GetRemoteCommand(data);
        }
    }
}
