/*
 * Base class for legacy controllers, carrying the LegacyController marker. A single static
 * ProxyWebService is shared by every instance through LegacyService, and each new instance sets
 * its DataController in its constructor.
 */
using Deadline.ProxyServer.API.Commands.DB;
using Deadline.Controllers;
using Microsoft.AspNetCore.Mvc;
using Deadline.Applications;

namespace DeadlineRCS.LegacyControllers.Base
{
    [LegacyController]
    public class BaseLegacyController : ControllerBase
    {

        protected DataController DataController { get; set; }
        private static readonly ProxyWebService proxyWebService = new();

        public static ProxyWebService LegacyService
        {
            get { return proxyWebService; }
        }

        public BaseLegacyController()
        {
            DataController = DeadlineApplicationManager.GetDataController(true, null);
        }
    }
}
