/*
 * Streams what LegacyService.DownloadInstallerAndClientScripts returns for the query-string name
 * as application/octet-stream. FileStreamResult disposes that stream once the response is written.
 */
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.FileSystem
{
    [ApiController]
    [Route("/fs/submission")]
    public class SubmissionController : BaseLegacyController
    {
        [Route("installerAndClientScripts")]
        [HttpGet]
        public FileStreamResult DownloadInstallerAndClientScripts(string name)
        {
            return new FileStreamResult(LegacyService.DownloadInstallerAndClientScripts(name), "application/octet-stream");
        }
    }
}
