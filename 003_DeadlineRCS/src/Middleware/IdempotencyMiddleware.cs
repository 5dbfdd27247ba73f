/*
 * Sends requests that opt into idempotency through the shared IdempotentRequestState before the
 * rest of the pipeline. When that state returns false, the request stops here without reaching
 * later middleware or the controller. Requests that don't opt in pass straight through.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Deadline.LegacySerializationModels;
using Deadline.GenericIdempotency;
using Deadline.Configuration;
using Deadline.LegacySerializationModels.Api;
using Deadline.RCS.Http;
using DeadlineRCS.Formatters;
using Deadline.ProxyServer.API.ServiceModels.Common;
using Deadline.Serialization;
using Deadline.Models;

namespace DeadlineRCS.Middleware
{
    public class IdempotencyMiddleware
    {
        private readonly RequestDelegate nextDelegate;


        public IdempotencyMiddleware(RequestDelegate next)
        {
            // A null next delegate is rejected at construction, so Invoke never needs to check it.
            nextDelegate = next ?? throw new System.ArgumentNullException(nameof(next));
        }

        public async Task Invoke(HttpContext httpContext)
        {
            if (IdempotencyUtils.IsIdempotencyOptIn(httpContext))
            {
                bool result = await IdempotentRequestState.Instance.SetIdempotentResponseAsync(httpContext, httpContext.IsLegacyController());

                if (!result)
                    return;
            }

            await nextDelegate(httpContext);
        }
    }
}
