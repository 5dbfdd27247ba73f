/*
 * Serves GET /rcs/v1/version with no request body or validation, reporting whether secrets
 * management is enabled and the installed version.
 */
using Deadline.Configuration;
using Deadline.RemoteConnectionServer.SerializationModel.Version;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    public class VersionController : BaseController
    {
        [Route("version"), HttpGet]
        public VersionResponse GetVersion()
        {
            return new VersionResponse()
            {
                SecretsManagementEnabled = DataController.SecretsManagementEnabled,
                RCSVersionString = $"Deadline RCS {DeadlineConfig.ShortVersionText} [{DeadlineConfig.VersionText}]",
                RCSVersion = DeadlineConfig.GetInstalledVersionIntArray()
            };
        }
    }
}
