using System;
using System.Linq;
using System.Threading.Tasks;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using Deadline.Controllers.Interfaces;
using Deadline.Exceptions;
using Deadline.Models.Mappers;
using Deadline.Net.Secret;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.Mappers;


namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    [RequiresSecretsManagementAndTls]
    public class IdentityRegistrationController : BaseController
    {
        private readonly IIdentityController _identityController;

        public IdentityRegistrationController()
        {
            _identityController = DataController.IdentityController;
        }

        /// <summary>
        /// Lets a caller supply the identity controller instead of taking it from DataController.
        /// </summary>
        protected IdentityRegistrationController(IIdentityController identityController)
        {
            _identityController = identityController;
        }

        [Route("registerIdentity")]
        [HttpPost]
        public async Task<RegisterIdentityResponse> RegisterIdentityAsync([FromBody] RegisterIdentityRequest registerIdentityRequest)
        {
            // Validation runs before the null check, so a null body reaches IsValidRequestAsync
            // first; a false result ends the request with a null response.
            if (await IsValidRequestAsync(registerIdentityRequest).ConfigureAwait(false) == false) return null;
            if (registerIdentityRequest == null) throw new ArgumentNullException(nameof(registerIdentityRequest));
            
            // Check for forwarded header for situations where we are behind a load-balancer and therefore
            // the remote ip address will be the load balancer ip address rather than the client ip address;
            // the header is trusted only from a load balancer that a registration setting names
            if (HttpContext.Request.Headers.TryGetValue("X-Forwarded-For", out var forwardedFor) &&
                forwardedFor.Count == 1 &&
                _identityController.GetLoadBalancerRegistrationSettings().Any(s => !string.IsNullOrEmpty(s.LoadBalancerIpAddress) &&
                    SecretsManager.Matches(s.LoadBalancerIpAddress, HttpContext.Connection.RemoteIpAddress.ToString())))
            {
                // X-Forwarded-For header is always a comma-separated string so break it into parts,
                // per: https://en.wikipedia.org/wiki/X-Forwarded-For
                var parts = forwardedFor[0].Split(',');

                // Per https://en.wikipedia.org/wiki/X-Forwarded-For:
                // When used as a request header, the client
                // supplies the initial value for this header and each proxy in a chain appends its apparent address
                // to the end of the list. The last parameter is the the most trusted, as it contains the address
                // from which the proxy received the request, while the first parameter is the least trusted, as the
                // requesting client may have been configured with a fake X-Forwarded-For value
                // With this in mind, we arbitrarily select the most trusted IP address from this header
                var clientIp = parts[parts.Length - 1].Trim();
                // The forwarded address is used only when exactly one X-Forwarded-For header
                // arrives from an address matching a configured load balancer.
                registerIdentityRequest.IpAddress = clientIp;
            }
            else
            {
                // Otherwise the direct peer's address is taken as the client address.
                registerIdentityRequest.IpAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            }
            // Unlike IpAddress, which may come from X-Forwarded-For, this argument is always the
            // direct peer's address.
            var identityRequest = IdentityMapper.ToIdentity(registerIdentityRequest, HttpContext.Connection.RemoteIpAddress.ToString());
            var identity = _identityController.RegisterIdentity(identityRequest);

            return identity.ToRegisterIdentityResponse();
        }
    }
}
