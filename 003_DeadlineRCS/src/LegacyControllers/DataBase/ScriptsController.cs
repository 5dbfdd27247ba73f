/*
 * Serves script menu items under /db/scripts. Three GET routes read batches of items using flags
 * from the query string. Two POST routes take their data from the JSON body: one deletes items by
 * ID and one saves whole items. Every action forwards to the inherited LegacyService and returns
 * its answer as is, so any caching and the transaction ID are handled there.
 */
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Scripting;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/db/scripts")]
    public class ScriptsController : BaseLegacyController
    {
        [Route("menuitems")]
        [HttpGet]
        public DataBatch<ScriptMenuItem> GetScriptMenuItems(bool includeDefault, bool actionsOnly, ScriptType type,
            bool invalidateCache, string transactionID)
        {
            return LegacyService.GetGeneralScriptMenuItems(includeDefault, actionsOnly, type, invalidateCache,
                transactionID);
        }

        [Route("menuitems/all")]
        [HttpGet]
        public DataBatch<ScriptMenuItem> GetAllScriptMenuItems(bool invalidateCache, string transactionID)
        {
            return LegacyService.GetAllScriptMenuItems(invalidateCache, transactionID);
        }

        [Route("menuitems/delete")]
        [HttpPost]
        public bool DeleteScriptMenuItems([FromBody] string[] scriptMenuItemsIDs)
        {
            return LegacyService.DeleteScriptMenuItems(scriptMenuItemsIDs);
        }

        [Route("menuitems/save")]
        [HttpPost]
        public bool SaveScriptMenuItems([FromBody] ScriptMenuItem[] scriptMenuItems)
        {
            return LegacyService.SaveScriptMenuItems(scriptMenuItems);
        }

        [Route("menuitems/saved")]
        [HttpGet]
        public DataBatch<ScriptMenuItem> GetAllSavedMenuItems(string transactionID)
        {
            return LegacyService.GetAllSavedMenuItems(transactionID);
        }
    }
}
