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
            return CheckVersionController()
                ?? LegacyService.GetProxyServiceInfo();
        }

        /// <summary>
        /// Check acceptable versions
        /// </summary>
        /// <returns></returns>
        private ErrorResponse CheckVersionController()
        {
            var result = GetVersionHeader();
            if (result == null)
                return null;
            return new ErrorResponse(result, "version"); ;
        }

        /// <summary>
        /// Check with the new version API
        /// </summary>
        /// <returns>Compatibility error regarding clientVersion sent</returns>
        private string GetVersionHeader()
        {
            string v = Request.Headers[VersionApi.ClientRcsHttpHeader].FirstOrDefault();
            int clientVersion = int.TryParse(v, out clientVersion) ? clientVersion : 0;
            return VersionApi.GetVersionCompatibleError(clientVersion, VersionApi.ServerRcsApiMin, VersionApi.ServerRcsApiMax);
        }
    }
}
