/*
 * Exposes script menu endpoints under /fs/scripts that delegate to LegacyService. They read the
 * default menu items, import items from a posted model, and get menu items from a posted import
 * model.
 */
using Deadline.ProxyServer.API.ServiceModels.ScriptModels;
using Deadline.Scripting;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.FileSystem
{
    [ApiController]
    [Route("/fs/scripts")]
    public class ScriptsController : BaseLegacyController
    {
        [Route("defaultscriptfile")]
        [HttpGet]
        public ScriptMenuItem[] GetDefaultScriptMenuItems()
        {
            return LegacyService.GetDefaultScriptMenuItems();
        }

        /// <summary>
        /// Both POSTs take the same ImportScriptMenuModel body. This one returns only the service's
        /// bool, while the next one returns the items themselves.
        /// </summary>
        [Route("menuItems")]
        [HttpPost]
        public bool ImportScriptMenuItems([FromBody] ImportScriptMenuModel model)
        {
            return LegacyService.ImportScriptMenuItems(model);
        }

        [Route("scriptfromimportfile")]
        [HttpPost]
        public ScriptMenuItem[] GetScriptMenuItemsFromImportFile([FromBody] ImportScriptMenuModel model)
        {
            return LegacyService.GetScriptMenuItemsFromImportFile(model);
        }
    }
}
