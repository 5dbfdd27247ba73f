using System.Threading.Tasks;

using Deadline.Serialization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Deadline.RemoteConnectionServer.Http
{
    /// <summary>
    /// Writes the replies of the server's own API as JSON.
    /// </summary>
    public static class NewtonsoftSerializer
    {
        public static Task SerializeToResponseAsync( object value, HttpContext context )
        {
            return JsonResponse.WriteAsync( context, JsonConvert.SerializeObject( value ) );
        }
    }
}
