using System.Text;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

namespace Deadline.Serialization
{
    public static class JsonResponse
    {
        /// <summary>
        /// Writes JSON text as the reply's body, with its type and length.
        /// </summary>
        public static Task WriteAsync( HttpContext context, string json )
        {
            byte[] body = Encoding.UTF8.GetBytes( json );
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength = body.Length;
            return context.Response.Body.WriteAsync( body, 0, body.Length );
        }
    }
}
