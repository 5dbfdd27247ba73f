/*
 * Exposes environment settings under /db/environment as HTTP endpoints. Each action takes its
 * query or JSON body values and passes them straight to LegacyService, returning that call's
 * result unchanged.
 */
using Deadline.Configuration;
using Deadline.LimitGroups;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase;

/// <summary>
/// Because of [ApiController], a body that cannot be bound to the parameter type gets an automatic
/// 400 response before the action runs.
/// </summary>
[ApiController]
[Route("/db/environment")]
public class EnvironmentController:BaseLegacyController
{
    [Route("applicationnames/get")]
    [HttpGet()]
    public string[] Get3PLNames()
    {
        return LegacyService.Get3PLNames();
    }
    
    [Route("environment")]
    [HttpGet()]
    public byte[] GetEnvironment()
    {
        // The JSON output formatter writes this byte[] as a base64 string, not as raw bytes; the
        // same holds for environment2.
        return LegacyService.GetEnvironment();
    }
    
    [Route("environment2")]
    [HttpGet()]
    public byte[] GetEnvironmentAWS()
    {
        return LegacyService.GetEnvironmentAWS();
    }

    [Route("minimumversion/get")]
    [HttpGet()]
    public DeadlineMinimumVersion GetMinimumVersion()
    {
        return LegacyService.GetMinimumVersion();
    }

    [Route("applicationnames/save")]
    [HttpPost()]
    public bool Save3PLNames([FromBody]string[] names)
    {
        return LegacyService.Save3PLNames(names);
    }
    
    [Route("save")]
    [HttpPost()]
    public bool SaveEnvironment([FromBody]EnvironmentDBEntry entry)
    {
        return LegacyService.SaveEnvironment(entry);
    }
    
    [Route("save2")]
    [HttpPost()]
    public bool SaveEnvironmentAWS([FromBody]EnvironmentDBEntry entry)
    {
        return LegacyService.SaveEnvironmentAWS(entry);
    }

    [Route("minimumversion/save")]
    [HttpPost()]
    public bool SaveMinimumVersion([FromBody]DeadlineMinimumVersion version)
    {
        return LegacyService.SaveMinimumVersion(version);
    }
}
