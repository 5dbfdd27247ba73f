/*
 * Registers the IP-filtering security middleware and the form-body conversion middleware on an
 * ASP.NET Core pipeline; middleware runs in the order these calls are made.
 */
using Microsoft.AspNetCore.Builder;

namespace DeadlineWebService.Middleware
{
    public static class DeadlineWebServiceMiddlewareExtensions
    {
        public static IApplicationBuilder UseDeadlineWebServiceSecurityMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DeadlineWebServiceSecurityMiddleware>();
        }

        public static IApplicationBuilder UseFormToJsonRequestConversionMiddlewareMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<FormToJsonRequestConversionMiddleware>();
        }
    }
}
