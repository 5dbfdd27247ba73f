using Deadline.RCS.Http;

using DeadlineRCS.Controllers.Base;

using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers
{
  /// <summary>
  /// Absolute route, so handshake is served at /control/handshake.
  /// </summary>
  [Route("/control")]
  public class ControlController : BaseController
  {

    /// <summary>
    /// The endpoint for checking the app is running
    /// </summary>
    [Route("handshake")]
    [HttpGet]
    public RcsJsonResponse Handshake()
    {
      // Clients treat the endpoint as healthy only when the JSON "result" field is true.
      RcsJsonResponse result = new RcsJsonResponse();
      result["result"] = true;
      return result;
    }
  }
}
