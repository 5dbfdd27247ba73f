/*
 * Writes MVC results as JSON or problem+json, and does nothing once the response has started. For
 * a 200 status, a null result becomes an empty body. Any other 200 result is serialized by one of
 * two serializers, picked by whether the endpoint's controller is marked legacy. After writing, a
 * request that opted into idempotency has its response cached, and a failure to cache is only
 * logged. A call counter is raised around this work and lowered in a finally block.
 */
using FranticX.Diagnostics;
using System;
using System.Threading.Tasks;
using Deadline;
using Deadline.Diagnostics;
using Deadline.GenericIdempotency;
using Deadline.RCS.Http.Legacy;
using Deadline.RemoteConnectionServer.Http;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace DeadlineRCS.Formatters
{
    public class DeadlineOutputFormatter : OutputFormatter
    {
        public DeadlineOutputFormatter()
        {
            // Clearing first leaves exactly these two media types for content negotiation to
            // match.
            this.SupportedMediaTypes.Clear();
            this.SupportedMediaTypes.Add(
                MediaTypeHeaderValue.Parse("application/json"));
            // The 400 that ApiController gives for a request that fails binding is problem+json.
            this.SupportedMediaTypes.Add(
                MediaTypeHeaderValue.Parse("application/problem+json"));
        }


        public override async Task WriteAsync(OutputFormatterWriteContext context)
        {
            // After the headers are sent, the base write would still try to set Content-Type,
            // which ASP.NET Core rejects, so this returns without writing.
            if (context.HttpContext.Response.HasStarted)
            {
                return;
            }
            await base.WriteAsync(context);
        }

        public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // A null result on 200 sends an empty body with Content-Length 0, and any status other
            // than 200 gets no body from this formatter.
            if (context.Object == null && context.HttpContext.Response.StatusCode == 200)
            {
                context.HttpContext.Response.ContentLength = 0;
            }
            else if (context.HttpContext.Response.StatusCode == 200)
            {
                try
                {
                    // The decrement in finally lowers the counter again even if serialization or
                    // caching throws.
                    MiddlewareDiagnosticsHelper.DeadlineCountersCallsCurrentIncrement();
                    if (FormatterTools.IsLegacyController(context.HttpContext))
                    {
                        await LegacySerializer.SerializeObjectToResponseAsync(context.Object, context.HttpContext);
                    }
                    else
                    {
                        await NewtonsoftSerializer.SerializeToResponseAsync(context.Object, context.HttpContext);
                    }

                    // Caching runs only after the body is written, so a cache failure cannot stop
                    // the response. IdempotencyException is logged as a warning, and other
                    // exceptions propagate.
                    if (IdempotencyUtils.IsIdempotencyOptIn(context.HttpContext))
                    {
                        try
                        {
                            await IdempotentRequestState.Instance.CacheIdempotentResponseAsync(context.HttpContext, context.Object, false);
                        }
                        catch (IdempotencyException e)
                        {
                            Trace2.LogMessage($"Could not cache response. {e}", TraceLogLevel.Warning);
                        }
                    }
                }
                finally
                {
                    MiddlewareDiagnosticsHelper.DeadlineCountersCallsCurrentDecrement();
                }
            }
        }
    }
}
