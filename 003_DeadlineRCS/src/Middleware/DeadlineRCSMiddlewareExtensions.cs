/*
 * Extension methods that register each of the RCS middleware classes on an application builder.
 * Each returns the builder so that calls can be chained, and the order in which the caller invokes
 * them sets the order in which the middleware runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DeadlineRCS.Middleware;

public static class DeadlineRCSMiddlewareExtensions
{
    public static IApplicationBuilder UseDeadlineSecurity(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<DeadlineSecurityMiddleware>();
    }

    public static IApplicationBuilder UseDeadlineCleanPathMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<DeadlineCleanPathMiddleware>();
    }

    public static IApplicationBuilder UseDeadlineClientVersionValidationMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<DeadlineClientVersionValidationMiddleware>();
    }

    public static IApplicationBuilder UseIdempotencyMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<IdempotencyMiddleware>();
    }
}
