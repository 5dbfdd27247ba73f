using System.IO;
using System.Linq;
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
                var form = httpContext.Request.Form;
                // The form's keys are joined, since a JSON body posted as a form arrives as a key
                // with no value. For example, a key of {"a":1} becomes that body.
                var jsonRequestObject = string.Join("", form.Keys.Select(q => q));

                var outputStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonRequestObject.ToString()));
                // Replaces the body so later handlers read JSON; the original form stream is not
                // restored.
                httpContext.Request.Body = outputStream;                
            }
            await _next(httpContext);
        }
    }
}
