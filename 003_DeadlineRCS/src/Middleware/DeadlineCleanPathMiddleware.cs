/*
 * Strips one extra slash from a request path that begins or ends with a doubled slash, then hands
 * the request to the next middleware.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DeadlineRCS.Middleware;

public class DeadlineCleanPathMiddleware
{
    private readonly RequestDelegate _next;

    public DeadlineCleanPathMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext httpContext)
    {

        if (httpContext.Request.Path.Value.StartsWith("//"))
        {
            httpContext.Request.Path = new PathString(httpContext.Request.Path.Value.Substring(1));
        }
        
        if (httpContext.Request.Path.Value.EndsWith("//"))
        {
            // Only the last character is dropped, so "/jobs//" becomes "/jobs/"; a path of "///"
            // loses its leading slash above and then its trailing one here, ending as "/".
            httpContext.Request.Path = new PathString(httpContext.Request.Path.Value.Substring(0, httpContext.Request.Path.Value.Length - 1));
        }
        

        await _next(httpContext);
    }
}
