using System;
using System.Threading.Tasks;
using Deadline.Applications;
using Deadline.Configuration;
using Deadline.RCS.Http;
using FranticX.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace DeadlineWebService.Middleware
{
    public class DeadlineWebServiceSecurityMiddleware 
    {
        private readonly RequestDelegate _next;
        private readonly DeadlineNetworkFilters _networkFilters;

        public DeadlineWebServiceSecurityMiddleware(RequestDelegate next)
        {
            if (HttpServerContext.LocalLoopbackOnly) {
                _networkFilters = new DeadlineNetworkFilters(false) { Enabled = true };
                _networkFilters.Whitelist.CIDRs.Add("127.0.0.1");
            } else {
                _networkFilters = DeadlineApplicationManager.GetBaseInstance().DataController.SettingsStorage.GetNetworkFilters();
            }
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public async Task Invoke(HttpContext httpContext)
        {            
            if (!Authorize(httpContext))
            {
                // No body is written and _next is not called, so no later middleware or endpoint
                // sees a rejected request.
                httpContext.Response.StatusCode = 401;
            }
            else
            {
                await _next(httpContext);
            }
        }

        private bool Authorize(HttpContext context)
        {
            try
            {
                // Any exception here is logged and turns into a denial rather than letting the
                // request through; a null RemoteIpAddress is one such case.
                return _networkFilters.Test(context.Connection.RemoteIpAddress.ToString());
            }
            catch (Exception err)
            {
                Trace2.WriteLine(string.Format("\nERROR: Authorization failed due to an exception:\n{0}\n", err.ToString()));
                return false;
            }
        }
    }
}
