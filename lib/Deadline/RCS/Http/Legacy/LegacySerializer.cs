using System;
using System.Threading.Tasks;

using Deadline.Serialization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Deadline.RCS.Http.Legacy
{
    /// <summary>
    /// The legacy API's wire format: every body and reply (models, batches, bare strings, numbers, arrays) as
    /// JSON.
    /// </summary>
    public static class LegacySerializer
    {
        /// <summary>
        /// The body as the type; null for an empty body.
        /// </summary>
        public static object DeserializeAsType( string json, Type type )
        {
            return string.IsNullOrWhiteSpace( json ) ? null : JsonConvert.DeserializeObject( json, type );
        }

        public static Task SerializeObjectToResponseAsync( object value, HttpContext context )
        {
            return JsonResponse.WriteAsync( context, JsonConvert.SerializeObject( value ) );
        }
    }
}
