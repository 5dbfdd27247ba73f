using System;
using System.Threading.Tasks;

using Deadline.RemoteConnectionServer.Http;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using FranticX.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Deadline.RCS.Http.Logging
{
    /// <summary>
    /// Ends a request with an error reply: its status code and an ErrorResponse body.
    /// </summary>
    public static class HttpExceptionHandler
    {
        public static Task HandleRequestValidationExceptionResponseAsync( RequestValidationException e, HttpContext context ) => HandleErrorResponseExceptionResponseAsync( e, context );

        public static Task HandleAuthorizationExceptionResponseAsync( AuthorizationException e, HttpContext context ) => HandleErrorResponseExceptionResponseAsync( e, context );

        public static Task HandleResourceNotFoundExceptionResponseAsync( ResourceNotFoundException e, HttpContext context ) => HandleErrorResponseExceptionResponseAsync( e, context );

        /// <summary>
        /// A request that the user's data refuses: the status the caller set (409 for a conflict), else 400.
        /// </summary>
        public static Task HandleUserExceptionResponseAsync( Exception e, HttpContext context ) => WriteAsync( context, context.Response.StatusCode == 200 ? 400 : context.Response.StatusCode, new ErrorResponse( e.Message, "user" ) );

        public static Task HandleErrorResponseExceptionResponseAsync( ErrorResponseException e, HttpContext context ) => WriteAsync( context, e.StatusCode, e.Response );

        /// <summary>
        /// An unexpected error: 500, logged.
        /// </summary>
        public static Task HandleExceptionResponseAsync( Exception e, HttpContext context )
        {
            Trace2.WriteException( e );
            return WriteAsync( context, 500, new ErrorResponse( e.Message, "exception" ) );
        }

        /// <summary>
        /// The server could not take a lock or choose a task in time: 503.
        /// </summary>
        public static Task HandleServerTimeoutExceptionResponseAsync( Exception e, HttpContext context ) => WriteAsync( context, 503, new ErrorResponse( e.Message, "timeout" ) );

        private static Task WriteAsync( HttpContext context, int statusCode, ErrorResponse response )
        {
            if( context.Response.HasStarted )
            {
                return Task.CompletedTask;
            }
            context.Response.StatusCode = statusCode;
            return NewtonsoftSerializer.SerializeToResponseAsync( response, context );
        }
    }
}
