/*
 * Rejects requests whose RCS API version header fails the version compatibility check, before they
 * reach later middleware. ValidateClientVersion asks GetClientRcsApiVersionMessage for an error
 * message and throws ErrorResponseException when there is one. Invoke catches that exception and
 * writes it out as the error response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Deadline.Configuration;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using FranticX.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Middleware;

public class DeadlineClientVersionValidationMiddleware
{
    private readonly RequestDelegate _next;

    public DeadlineClientVersionValidationMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext httpContext)
    {
        try
        {
            // The check runs before _next, so an incompatible client never reaches the rest of the
            // pipeline.
            ValidateClientVersion(httpContext);
            await _next(httpContext);
        }
        catch (ErrorResponseException errorResponseException)
        {
            await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync(errorResponseException, httpContext);
        }
    }

    private string GetClientRcsApiVersionMessage(HttpContext context)
    {
        string versionHeaderString =
            context.Request.Headers[VersionApi.ClientRcsHttpHeader].FirstOrDefault();
        int clientRcsApi;
        if (versionHeaderString == null || !int.TryParse(versionHeaderString, out clientRcsApi))
        {
            // A missing or non-numeric header is checked as version 0; for example, a header value
            // of "abc" is passed on as 0.
            clientRcsApi = 0;
        }

        return VersionApi.GetVersionCompatibleError(clientRcsApi,
            VersionApi.ServerRcsApiMin,
            VersionApi.ServerRcsApiMax);
    }

    private void ValidateClientVersion(HttpContext context)
    {
        string versionError = GetClientRcsApiVersionMessage(context);
        // A null message means the client version is compatible.
        if (versionError == null)
            return;
        
        Trace2.WriteLine($"ValidateClientVersion: version failure from client at {context.Connection.RemoteIpAddress}: {versionError}");

        throw new ErrorResponseException(new ErrorResponse(versionError, "version"));
    }
}
