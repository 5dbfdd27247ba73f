using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.Serialization;
using Deadline.StorageDB.MongoDB;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Deadline.GenericIdempotency
{
    /// <summary>
    /// On an action: a request that carries an idempotency key is served once; the same request again with
    /// that key gets the first reply.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public class IdempotencyOptInAttribute : Attribute
    {
    }

    public class IdempotencyException : Exception
    {
        public IdempotencyException( string message ) : base( message )
        {
        }
    }

    /// <summary>
    /// A request served under an idempotency key: what it was (a hash) and, once served, its reply.
    /// </summary>
    public class IdempotentResponseDocument
    {
        public string Id { get; set; }

        public string RequestHash { get; set; }

        public bool Completed { get; set; }

        public string Body { get; set; }

        public DateTime Started { get; set; }

        public DateTime Expires { get; set; }
    }

    public static class IdempotencyUtils
    {
        public const string IdempotencyKeyHeader = "Idempotency-Key";

        /// <summary>
        /// Whether the request carries an idempotency key for an action that takes one.
        /// </summary>
        public static bool IsIdempotencyOptIn( HttpContext context )
        {
            return context.GetEndpoint()?.Metadata.GetMetadata<IdempotencyOptInAttribute>() != null
                && !string.IsNullOrEmpty( context.Request.Headers[IdempotencyKeyHeader].FirstOrDefault() );
        }
    }

    /// <summary>
    /// The replies of idempotent requests, kept in the database for a day.
    /// </summary>
    public class IdempotentRequestState
    {
        private static readonly TimeSpan KeepFor = TimeSpan.FromDays( 1 );

        /// <summary>
        /// A request still in progress after this is taken as lost (its reply was never cached), and may run again.
        /// </summary>
        private static readonly TimeSpan InProgressTimeout = TimeSpan.FromMinutes( 5 );

        private readonly MongoGenericStorage<IdempotentResponseDocument> m_storage;

        public IdempotentRequestState( MongoGenericStorage<IdempotentResponseDocument> storage )
        {
            m_storage = storage;
            Instance = this;
        }

        public static IdempotentRequestState Instance { get; private set; }

        /// <summary>
        /// True when the request is to be served; false when its cached reply or a conflict was written.
        /// </summary>
        public async Task<bool> SetIdempotentResponseAsync( HttpContext context, bool isLegacy )
        {
            string key = context.Request.Headers[IdempotencyUtils.IdempotencyKeyHeader].FirstOrDefault();
            string hash = await HashRequestAsync( context.Request );
            IdempotentResponseDocument document = m_storage.Get( key );
            if( document != null && document.Expires > DateTime.UtcNow )
            {
                if( document.RequestHash != hash )
                {
                    await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync( new ErrorResponseException( new ErrorResponse( "The idempotency key " + key + " was used for another request.", "idempotency" ), 422 ), context );
                    return false;
                }
                if( document.Completed )
                {
                    await JsonResponse.WriteAsync( context, document.Body );
                    return false;
                }
                if( DateTime.UtcNow - document.Started < InProgressTimeout )
                {
                    await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync( new ErrorResponseException( new ErrorResponse( "A request with the idempotency key " + key + " is in progress.", "idempotency" ), 409 ), context );
                    return false;
                }
            }
            m_storage.Save( key, new IdempotentResponseDocument { Id = key, RequestHash = hash, Started = DateTime.UtcNow, Expires = DateTime.UtcNow + KeepFor } );
            return true;
        }

        /// <summary>
        /// Keeps the reply of a request that SetIdempotentResponseAsync let through.
        /// </summary>
        public Task CacheIdempotentResponseAsync( HttpContext context, object response, bool isLegacy )
        {
            string key = context.Request.Headers[IdempotencyUtils.IdempotencyKeyHeader].FirstOrDefault();
            IdempotentResponseDocument document = m_storage.Get( key ) ?? throw new IdempotencyException( "No request with the idempotency key " + key + " is in progress." );
            document.Completed = true;
            document.Body = JsonConvert.SerializeObject( response );
            m_storage.Save( key, document );
            return Task.CompletedTask;
        }

        public Task PurgeExpiredReponses()
        {
            foreach( IdempotentResponseDocument document in m_storage.GetAll().Where( d => d.Expires < DateTime.UtcNow ) )
            {
                m_storage.Delete( document.Id );
            }
            return Task.CompletedTask;
        }

        private static async Task<string> HashRequestAsync( HttpRequest request )
        {
            request.EnableBuffering();
            string body = await new StreamReader( request.Body, Encoding.UTF8, false, 1024, true ).ReadToEndAsync();
            request.Body.Position = 0;
            return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( request.Method + " " + request.Path + "\n" + body ) ) );
        }
    }
}
