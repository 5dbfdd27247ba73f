/*
 * Serves the web service's HTTP endpoints: a version string at the root, Python scripts run by
 * command name, and built-in command classes under /api. The constructor fills a per-instance
 * table of command objects found by reflection, and ApiEndpointAsync dispatches to that table by
 * resource name and HTTP method. CommandScriptAsync instead finds a script file and calls its
 * __main__ with the request context and query string as Python dictionaries. It then turns the
 * returned string array into the body, status code and extra headers. Both endpoints write
 * diagnostics through WriteLine.
 */
using FranticX.Net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Scripting;
using Deadline.Users;
using FranticX;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;
using FranticX.Reflection;
using FranticX.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Python.Runtime;

using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using Microsoft.AspNetCore.Authorization;

namespace DeadlineWebService.Controllers
{
    [Route("/")]
    [Authorize]
    public class WebServicesController : ControllerBase
    {
        /// <summary>
        /// Maps lower-cased command class names to one instance each, so /api/Jobs and /api/jobs
        /// reach the same command.
        /// </summary>
        private Dictionary<string, HTTPCommand> _commands;
        private DataController _dc;

        public WebServicesController()
        {
            _dc = DeadlineApplicationManager.GetDataController();
            _commands = new Dictionary<string, HTTPCommand>();

            // Get all 'HttpCommand' classes.
            Type[] types = AppDomain2.GetClassesSupportingInterface(typeof(HTTPCommand), false);
            foreach (Type type in types)
            {
                // Don't register any DeadlineRepositoryUICommands.
                if (type.IsSubclassOf(typeof(DeadlineRepositoryUICommand)))
                {
                    continue;
                }

                HTTPCommand command = (HTTPCommand)Activator.CreateInstance(type);
                // Dictionary.Add throws on a repeated key, so two command classes whose names
                // differ only in case or namespace would make construction fail.
                _commands.Add(type.Name.ToLower(), command);
            }
        }

        [Route("/")]
        [HttpGet]
        public string VersionEndpoint()
        {
            return $"Deadline Web Service {DeadlineConfig.ShortVersionText} [{DeadlineConfig.VersionText}]";
        }

        [Route("/{commandName}")]
        [HttpGet]
        public async Task<string> CommandScriptAsync(string commandName)
        {
            var scriptFilename = _dc.ScriptsStorage.GetWebServiceScriptFilename(commandName);
            NameValueCollection parsedQueryString = null;
            string msg;

            if (Request.QueryString.HasValue)
            {
                parsedQueryString = NetUtils.ParseQueryString(Request.QueryString.Value);
            }
            else
            {
                parsedQueryString = new NameValueCollection();
            }

            Dictionary<string, string> extraHeaders = new Dictionary<string, string>();

            if (System.IO.File.Exists(scriptFilename))
            {
                WriteLine($"Found script for command {commandName}: {scriptFilename}");

                try
                {
                    var scriptManager = DeadlineScriptManager.GetInstance(_dc);
                    try
                    {
                        var module = scriptManager.CreateModuleFromFile(scriptFilename);
                        if (scriptManager.IsKeyDefined(module, "__main__"))
                        {
                            // The Python interpreter lock is held while every Python object is
                            // built and while __main__ runs.
                            using (Py.GIL())
                            {
                                var arguments = new List<PyObject>();

                                // Send httpContext as first object
                                var httpContextDictionary = new PyDict();
                                // The first script argument is the small dictionary from
                                // GetHttpContext, holding UserName and Authenticated.
                                foreach (var pair in GetHttpContext(HttpContext))
                                {
                                    httpContextDictionary.SetItem(new PyString(pair.Key.ToString()),
                                        pair.Value.ToPython());
                                }

                                arguments.Add(httpContextDictionary);

                                if (parsedQueryString == null)
                                {
                                    parsedQueryString = new NameValueCollection();
                                }

                                // Send parsedQueryString as second object
                                var queryStringDictionary = new PyDict();
                                foreach (var key in parsedQueryString.AllKeys)
                                {
                                    queryStringDictionary.SetItem(
                                        new PyString(key),
                                        parsedQueryString[key].ToPython());
                                }

                                arguments.Add(queryStringDictionary);

                                var argsToPass = arguments.ToArray();
                                var result = scriptManager.CallFunction(module, "__main__", argsToPass)
                                    .AsManagedObject(typeof(object));
                                if (result != null)
                                {
                                    // The return value is read as a string array. Element 0 is the
                                    // body, element 1 an optional status code, and elements 2
                                    // onward are extra headers. For example, ["done", "201",
                                    // "X-Job=42"] gives body "done", status 201 and header X-Job:
                                    // 42. A non-numeric second element leaves the status
                                    // unchanged.
                                    var stringResult = ScriptUtils.GetStringArray(result);
                                    if (stringResult.Length == 0)
                                    {
                                        // An empty array here, or a null result below, produces an
                                        // error body but sets no status, so the response keeps its
                                        // current code.
                                        msg =
                                            $"Error - Function __main__ in WebServer script \"{commandName}.py\" returned an empty array.";
                                    }
                                    else
                                    {
                                        msg = stringResult[0];

                                        if (stringResult.Length > 1)
                                        {
                                            var statusCodeString = stringResult[1];
                                            if (int.TryParse(statusCodeString, out var statusCode))
                                            {
                                                Response.StatusCode = statusCode;
                                            }
                                        }

                                        // parse additional headers
                                        if (stringResult.Length > 2)
                                        {
                                            for (var i = 2; i < stringResult.Length; i++)
                                            {
                                                var parameter = stringResult[i];
                                                if (String2.ParseIntoKeyValuePair(parameter, out var key, out var value, true, false, true))
                                                {
                                                    // A later entry with the same key overwrites an
                                                    // earlier one.
                                                    extraHeaders[key] = value;
                                                }
                                                else
                                                {
                                                    WriteLine($"Could not parse extra header '{parameter}' into a key=value pair");
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    msg = $"Error - Function __main__ in WebServer script \"{commandName}.py\" returned null.";
                                }
                            }
                        }
                        else
                        {
                            // A script without __main__ is treated as a server error (500), not as
                            // not-found.
                            msg = $"Error - Function __main__ not defined in WebServer script \"{commandName}.py\".";
                            Response.StatusCode = 500;
                        }

                        WriteLine($"Done executing  {commandName} script...");
                    }
                    catch (Exception e)
                    {
                        var exceptionMessage = e.Message;
                        // Python exceptions are rendered with extra ExceptionUtils.ToString
                        // detail; other exceptions contribute only their message.
                        if (e is PythonException)
                        {
                            exceptionMessage = ExceptionUtils.ToString(e, true, true);
                        }

                        msg =
                            $"An error occurred while executing script \"{commandName}.py\" for the Web Service:\n {exceptionMessage}";
                        Response.StatusCode = 500;
                        WriteLine(msg);
                    }
                }
                catch (Exception e)
                {
                    msg =
                        $"An error occurred while executing script \"{commandName}.py\" for the Web Service:\n {e.Message}";
                    Response.StatusCode = 500;
                    WriteLine(msg);
                }
            }
            else
            {
                Response.StatusCode = 404;
                msg = $"Script not found: {commandName}";
                WriteLine(msg);
            }

            // Adding extra headers
            foreach (var headerKey in extraHeaders.Keys)
            {
                Response.Headers.Add(headerKey, extraHeaders[headerKey]);
            }

            return msg;
        }

        [Route("/api/{resource}/")]
        [HttpGet]
        [HttpDelete]
        [HttpPut]
        [HttpPost]
        [HttpOptions]
        public async Task<ActionResult> ApiEndpointAsync(string resource)
        {
            // Unknown resources return 404 before the query or body is read.
            if (!_commands.TryGetValue(resource.ToLower(), out var command))
            {
                return NotFound("Not a valid api method");
            }
            var msg = "Not a valid api method";

            // Get query strings
            var query = new NameValueCollection();
            foreach (var queryKeyValue in Request.Query)
            {
                var key = queryKeyValue.Key;
                var value = queryKeyValue.Value;

                query.Add(key, value);
            }

            // Starts as 404 so that any method the switch does not handle returns the initial "Not
            // a valid api method" text with that status.
            HttpStatusCode statusCode = HttpStatusCode.NotFound;

            // Get method
            string method = Request.Method;

            // GET and DELETE receive only the query values. PUT, POST and OPTIONS receive only the
            // raw request body as text.
            switch (method)
            {
                case "GET":
                    msg = command.Get(query, out statusCode);
                    break;

                case "DELETE":
                    msg = command.Delete(query, out statusCode);
                    break;

                case "PUT":
                    var bodyPut = await new StreamReader(Request.Body).ReadToEndAsync();
                    // The body is traced only when verbose web-service logging is enabled in the
                    // network settings.
                    if (_dc.SettingsStorage.GetRecentNetworkSettings().EnableWebServiceVerboseLogging)
                    {
                        WriteLine("Input stream: " + bodyPut);
                    }
                    msg = command.Put(bodyPut, out statusCode);
                    break;

                case "POST":
                    var bodyPost = await new StreamReader(Request.Body).ReadToEndAsync();
                    if (_dc.SettingsStorage.GetRecentNetworkSettings().EnableWebServiceVerboseLogging)
                    {
                        WriteLine("Input stream: " + bodyPost);
                    }
                    msg = command.Post(bodyPost, out statusCode);
                    break;

                case "OPTIONS":
                    var bodyOptions = await new StreamReader(Request.Body).ReadToEndAsync();
                    // OPTIONS results are returned with the "OPTIONS : " prefix.
                    msg = "OPTIONS : " + command.Options(bodyOptions, out statusCode);
                    break;
            }

            Response.StatusCode = (int)statusCode;
            // Every result, error or not, is sent with a JSON content type. The body is whatever
            // text the command returned.
            return Content(msg, "application/json");
        }

        /// <summary>
        /// Any non-null User is reported as authenticated, without checking
        /// Identity.IsAuthenticated. UserName is the identity's name, which may be the handler's
        /// placeholder text.
        /// </summary>
        private static Dictionary<object, object> GetHttpContext(HttpContext context)
        {
            var result = new Dictionary<object, object>();

            var user = context.User;

            // Handle user
            if (user != null)
            {
                var identity = context.User.Identity;
                result.Add("UserName", identity.Name);

                result.Add("Authenticated", true);
            }
            else
            {
                result.Add("Authenticated", false);
            }

            return result;
        }

        private static void WriteLine(string s)
        {
            // Prefixes every trace line from this controller with "Web Service - ".
            Trace2.WriteLine("Web Service - " + s);
        }
    }
}
