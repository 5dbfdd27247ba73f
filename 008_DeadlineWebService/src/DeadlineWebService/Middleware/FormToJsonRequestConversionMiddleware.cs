using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DeadlineWebService.Middleware
{
    public class FormToJsonRequestConversionMiddleware
    {
        private readonly RequestDelegate _next;

        public FormToJsonRequestConversionMiddleware(RequestDelegate next)
        {            
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            if (httpContext.Request.HasFormContentType)
            {
                // Take the ClientData form and treat it as a JSON object for ClientDataInterfaceRequest object deserialization.
                // The body is taken as it is, since a JSON body posted as a form is no form: parsed as
                // one, its values would be split at '&' and '=' and decoded.
                var jsonRequest = await new StreamReader(httpContext.Request.Body).ReadToEndAsync();

                var outputStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonRequest));
                // Replaces the body so later handlers read JSON; the original form stream is not
                // restored.
                httpContext.Request.Body = outputStream;                
            }
            await _next(httpContext);
        }
    }
}
