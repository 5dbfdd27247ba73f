/*
 * Answers GET requests on the root path with proxy service information, unless the client's
 * declared API version falls outside the server's supported range. In that case an ErrorResponse
 * tagged "version" is returned instead.
 */
using Deadline.Configuration;
using Deadline.LegacySerializationModels;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace DeadlineRCS.LegacyControllers
{
    [ApiController]
    [Route("/")]
    public class LandingController : BaseLegacyController
    {
        [HttpGet]
        public object GetProxyServiceInfo()
        {
            // Because of the null-coalescing order, service info is fetched only when CheckVersion
            // reports no error.
            return CheckVersion()
                ?? LegacyService.GetProxyServiceInfo();
        }

        /// <summary>
        /// Check acceptable versions
        /// </summary>
        /// <returns></returns>
        private ErrorResponse CheckVersion()
        {
            var versionError = GetVersionCompatibilityError();
            if (versionError == null)
                return null;
            return new ErrorResponse(versionError, "version");
        }

        /// <summary>
        /// Check with the new version API
        /// </summary>
        /// <returns>Compatibility error regarding clientVersion sent</returns>
        private string GetVersionCompatibilityError()
        {
            string versionHeader = Request.Headers[VersionApi.ClientRcsHttpHeader].FirstOrDefault();
            // A missing or non-numeric header yields client version 0, which the compatibility
            // check then judges like any other value.
            int clientVersion = int.TryParse(versionHeader, out clientVersion) ? clientVersion : 0;
            return VersionApi.GetVersionCompatibleError(clientVersion, VersionApi.ServerRcsApiMin, VersionApi.ServerRcsApiMax);
        }
    }
}
