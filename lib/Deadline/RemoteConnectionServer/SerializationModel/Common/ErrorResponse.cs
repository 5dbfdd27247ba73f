using System;
using System.Collections.Generic;

namespace Deadline.RemoteConnectionServer.SerializationModel.Common
{
    /// <summary>
    /// The body of an error reply: what went wrong and of which kind ("version", "validation", ...).
    /// </summary>
    public class ErrorResponse
    {
        public ErrorResponse( string message, string errorType )
        {
            Message = message;
            ErrorType = errorType;
        }

        public string Message { get; set; }

        public string ErrorType { get; set; }
    }

    /// <summary>
    /// Ends a request with the error reply and the status code.
    /// </summary>
    public class ErrorResponseException : Exception
    {
        public ErrorResponseException( ErrorResponse response, int statusCode = 400, Exception inner = null ) : base( response.Message, inner )
        {
            Response = response;
            StatusCode = statusCode;
        }

        public ErrorResponse Response { get; }

        public int StatusCode { get; }
    }

    public class RequestValidationException : ErrorResponseException
    {
        public RequestValidationException( string message, Exception inner = null ) : base( new ErrorResponse( message, "validation" ), 400, inner )
        {
        }
    }

    public class AuthorizationException : ErrorResponseException
    {
        public AuthorizationException( string message ) : base( new ErrorResponse( message, "authorization" ), 403 )
        {
        }
    }

    public class ResourceNotFoundException : ErrorResponseException
    {
        public ResourceNotFoundException( string message ) : base( new ErrorResponse( message, "notfound" ), 404 )
        {
        }
    }

    /// <summary>
    /// A reply without content: {}.
    /// </summary>
    public class EmptyContentResponse
    {
        public static EmptyContentResponse Instance { get; } = new EmptyContentResponse();
    }

    /// <summary>
    /// A request that can tell what is wrong with it.
    /// </summary>
    public interface IValidatable
    {
        /// <summary>
        /// Adds a reason for each thing that is wrong; none when the request is valid.
        /// </summary>
        void Validate( ref List<string> validationResults );
    }
}
