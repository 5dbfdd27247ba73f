/*
 * Shared ASP.NET Core controller base that gets its data controller at construction and offers one
 * validation gate. IsValidRequestAsync returns true only when the request is non-null and Validate
 * collects no reasons; otherwise it sends a validation error response and returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Deadline.Applications;
using Deadline.Controllers;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers.Base;

public class ModernControllerAttribute : Attribute { }

[ModernController]
public class BaseController : ControllerBase
{
    public BaseController() { DataController = DeadlineApplicationManager.GetDataController(true); }

    protected DataController DataController { get; set; }

    protected async Task<bool> IsValidRequestAsync(IValidatable request)
    {
        // A status already changed from 200 means earlier handling failed, so the request is
        // rejected without writing another error.
        if (HttpContext.Response.StatusCode != 200) return false;
        if (request == null) { await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException("Null requests are not valid."), HttpContext); return false;}
        List<string> validationResults = new List<string>();
        request.Validate(ref validationResults);
        if (validationResults.Count == 0) return true;
        
        validationResults.Insert(0, "Request validation failed for the following reason(s):");
        // Reasons ["A","B"] give "Request validation failed for the following reason(s):\n\t-
        // A\n\t- B".
        string reasonMessage = String.Join("\n\t- ", validationResults);
        
        await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException(reasonMessage), HttpContext);

        return false;
    }
}
