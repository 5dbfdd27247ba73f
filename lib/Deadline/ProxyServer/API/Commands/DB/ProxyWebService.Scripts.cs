using System.Linq;

using Deadline.Controllers;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.ScriptModels;
using Deadline.Scripting;
using FranticX.IO;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The script menu items (/db/scripts, /fs/scripts): the repository's scripts by type and those saved.
    /// </summary>
    public partial class ProxyWebService
    {
        private static ScriptsStorage Scripts => DataController.ScriptsStorage;

        /// <summary>
        /// The saved items of the type, after its scripts when the defaults are asked for; only those that run a
        /// script when actionsOnly.
        /// </summary>
        public DataBatch<ScriptMenuItem> GetGeneralScriptMenuItems( bool includeDefault, bool actionsOnly, ScriptType type, bool invalidateCache, string transactionID )
        {
            // Defaults of the type come first, then saved items of the type. actionsOnly drops
            // items whose ScriptFile is the empty string; an item with a null ScriptFile is kept.
            return Batch( ( includeDefault ? Scripts.GetDefaultScriptMenuItems( type ) : new ScriptMenuItem[0] )
                .Concat( Scripts.GetSavedScriptMenuItems().Where( i => i.Type == type ) ).Where( i => !actionsOnly || i.ScriptFile != "" ), transactionID );
        }

        public DataBatch<ScriptMenuItem> GetAllScriptMenuItems( bool invalidateCache, string transactionID )
        {
            // Defaults of every type come first, then every saved item. Concat does not merge, so
            // an item in both is listed twice.
            return Batch( Scripts.GetDefaultScriptMenuItems().Concat( Scripts.GetSavedScriptMenuItems() ), transactionID );
        }

        public DataBatch<ScriptMenuItem> GetAllSavedMenuItems( string transactionID )
        {
            return Batch( Scripts.GetSavedScriptMenuItems(), transactionID );
        }

        public ScriptMenuItem[] GetDefaultScriptMenuItems()
        {
            return Scripts.GetDefaultScriptMenuItems();
        }

        public bool SaveScriptMenuItems( ScriptMenuItem[] scriptMenuItems )
        {
            Scripts.SaveScriptMenuItems( scriptMenuItems );
            return true;
        }

        public bool DeleteScriptMenuItems( string[] scriptMenuItemsIDs )
        {
            Scripts.DeleteScriptMenuItems( scriptMenuItemsIDs );
            return true;
        }

        public ScriptMenuItem[] GetScriptMenuItemsFromImportFile( ImportScriptMenuModel mode )
        {
            // The name must pass the sub-path check before the file is read; the read only runs if
            // the check returns.
            Path2.ValidateSubPath( mode?.FileName );
            return Scripts.ReadImportFile( mode.FileName );
        }

        public bool ImportScriptMenuItems( ImportScriptMenuModel model )
        {
            // The items read are saved as they are, through SaveScriptMenuItems.
            return SaveScriptMenuItems( GetScriptMenuItemsFromImportFile( model ) );
        }
    }
}
