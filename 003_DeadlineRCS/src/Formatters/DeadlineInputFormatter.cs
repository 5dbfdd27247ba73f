/*
 * Reads a JSON request body into the action's model type, with UTF-8 as the only offered encoding.
 * CanRead admits empty POST requests before deferring to the base check. ReadRequestBodyAsync
 * sends legacy controllers through LegacySerializer and all others through Newtonsoft. Both paths
 * read the text via ReadBodyAsStringAsync, which also fills in a missing Content-Length. Any
 * exception ends as a model-state error and a failed result; on the Newtonsoft path it is first
 * passed to a matching HttpExceptionHandler method and rethrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;

using Microsoft.Net.Http.Headers;

using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel.Common;

namespace DeadlineRCS.Formatters
{
    public class DeadlineInputFormatter : TextInputFormatter
    {
        /// The only media-type that this formatter can handle is JSON.
        public DeadlineInputFormatter()
        {
            SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/json"));
            // The base class matches the request charset against this list before passing the
            // result in as effectiveEncoding.
            SupportedEncodings.Add(Encoding.UTF8);
        }
        /// A POST request with a zero content-length is always accepted; otherwise the base check decides
        public override bool CanRead(InputFormatterContext context)
        {
            // Lowercasing first makes the check case-insensitive, so "POST" and "post" both match.
            bool isPostMethod = context.HttpContext.Request.Method.ToLowerInvariant() == "post";

            // ContentLength is nullable, and a null (unknown) length is not treated as zero, so
            // such requests fall through to the base Content-Type check.
            if (isPostMethod && context.HttpContext.Request.ContentLength == 0)
            {
                return true;
            }

            return base.CanRead(context);
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(
                                     InputFormatterContext context,
                                     Encoding effectiveEncoding)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (effectiveEncoding == null)
            {
                throw new ArgumentNullException(nameof(effectiveEncoding));
            }

            try
            {
                // Which controller family is running decides both the deserializer and whether the
                // body stream is disposed.
                if (FormatterTools.IsLegacyController(context.HttpContext))
                {
                    return await ReadRequestBodyLegacyAsync(context);
                }
                else
                {
                    return await ReadRequestBodyDefaultAsync(context);
                }
            }
            catch (Exception e)
            {
                // The model error makes ApiController reject the request (400) before the action runs.
                context.ModelState.TryAddModelError(context.ModelName, e.Message);
                // Every exception from either path ends here, including those already rethrown
                // after HttpExceptionHandler has seen them.
                return await InputFormatterResult.FailureAsync();
            }
        }

        private async Task<InputFormatterResult> ReadRequestBodyDefaultAsync(InputFormatterContext context)
        {
            var bodyContents = await ReadBodyAsJsonGenericAsync(context);
            // A null result still counts as success here; for example, an empty body gives null
            // from DeserializeObject and yields SuccessAsync(null).
            return await InputFormatterResult.SuccessAsync(bodyContents);
        }

        private async Task<InputFormatterResult> ReadRequestBodyLegacyAsync(InputFormatterContext context)
        {
            var bodyContents = await ReadBodyAsJsonLegacyAsync(context);
            if (bodyContents == null)
            {
                // On the legacy path a null result becomes "no value" rather than a successful
                // null model.
                return await InputFormatterResult.NoValueAsync();
            }
            return await InputFormatterResult.SuccessAsync(bodyContents);
        }

        private async Task<object> ReadBodyAsJsonGenericAsync(InputFormatterContext context)
        {
            try
            {
                // UTF8EncodingWithoutBOM is the encoding constant inherited from the formatter
                // base class; false lets the reader be disposed after reading.
                var requestString = await ReadBodyAsStringAsync(context, UTF8EncodingWithoutBOM, false);

                return JsonConvert.DeserializeObject(requestString, context.ModelType);
            }
            catch (JsonSerializationException e)
            {
                // Newtonsoft errors are wrapped in RequestValidationException with a prefix that
                // tells schema mismatches from malformed JSON.
                await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
                 new RequestValidationException("Request JSON data does not match the required schema. " + e.Message),
                 context.HttpContext);
                throw;
            }
            catch (JsonReaderException e)
            {
                await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
                                    new RequestValidationException("The body of the request is not valid JSON. " + e.Message),
                                    context.HttpContext);
                throw;
            }
            catch (RequestValidationException e)
            {
                // This also catches the missing-body error thrown by ReadBodyAsStringAsync; the
                // specific catches must stay above the general Exception catch or they would never
                // run.
                await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(e, context.HttpContext);
                throw;
            }
            catch (AuthorizationException e)
            {
                await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(e, context.HttpContext);
                throw;
            }
            catch (ErrorResponseException e)
            {
                await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync(e, context.HttpContext);
                throw;
            }
            catch (Exception e)
            {
                await HttpExceptionHandler.HandleExceptionResponseAsync(e, context.HttpContext);
                throw;
            }
        }

        private async Task<object> ReadBodyAsJsonLegacyAsync(InputFormatterContext context)
        {
            // Passing true keeps the body stream open after reading on the legacy path.
            var requestString = await ReadBodyAsStringAsync(context, Encoding.UTF8, true);

            return Deadline.RCS.Http.Legacy.LegacySerializer.DeserializeAsType(requestString, context.ModelType);
        }

        private async Task<string> ReadBodyAsStringAsync(InputFormatterContext context, Encoding encoding, bool leaveStreamOpen)
        {
            HttpRequest request = context.HttpContext.Request;
            if (request.Body == null)
            {
                throw new RequestValidationException("Content body must be a JSON object of type '" + context.ModelType.Name + "'");
            }

            // StreamReader also detects a byte-order mark, which can override the given encoding.
            StreamReader reader = new StreamReader(request.Body, encoding);
            string bodyContent = await reader.ReadToEndAsync();

            // Disposing the reader also closes the request body stream.
            if (!leaveStreamOpen)
            {
                reader.Dispose();
            }

            // A missing length is recomputed as the UTF-8 byte count of the decoded text; for
            // example, a body of {} sets ContentLength to 2.
            if (context.HttpContext.Request.ContentLength == null)
            {
                context.HttpContext.Request.ContentLength = bodyContent == null ? 0 : Encoding.UTF8.GetByteCount(bodyContent);
            }

            return bodyContent;
        }
    }
}
