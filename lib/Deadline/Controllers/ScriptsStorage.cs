using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Deadline.Scripting;
using Deadline.StorageDB.MongoDB;
using MongoServer;
using Newtonsoft.Json;

namespace Deadline.Controllers
{
    /// <summary>
    /// The repository's scripts (scripts/&lt;ScriptType&gt;/*.py, the default menu items) and the menu items saved
    /// in the database.
    /// </summary>
    public class ScriptsStorage
    {
        private readonly MongoGenericStorage<ScriptMenuItem> m_menuItems;
        private readonly RepositoryStorage m_repository;

        public ScriptsStorage( MongoDatabase database, RepositoryStorage repository )
        {
            m_menuItems = new MongoGenericStorage<ScriptMenuItem>( database, "ScriptMenuItems" );
            m_repository = repository;
        }

        /// <summary>
        /// The script that the web service runs for a command.
        /// </summary>
        public string GetWebServiceScriptFilename( string command )
        {
            return Path.Combine( m_repository.Root, "scripts", ScriptType.WebService.ToString(), command + ".py" );
        }

        /// <summary>
        /// One item for each script in the folders of the types given (every type when none is), by name.
        /// </summary>
        public ScriptMenuItem[] GetDefaultScriptMenuItems( params ScriptType[] types )
        {
            List<ScriptMenuItem> items = new List<ScriptMenuItem>();
            foreach( ScriptType type in types.Length > 0 ? types : Enum.GetValues<ScriptType>() )
            {
                string folder = Path.Combine( m_repository.Root, "scripts", type.ToString() );
                foreach( string file in Directory.Exists( folder ) ? Directory.GetFiles( folder, "*.py" ).OrderBy( f => f ) : Enumerable.Empty<string>() )
                {
                    string relative = Path.GetRelativePath( m_repository.Root, file );
                    items.Add( new ScriptMenuItem { ID = relative, Name = Path.GetFileNameWithoutExtension( file ), Type = type, ScriptFile = relative } );
                }
            }
            return items.ToArray();
        }

        public ScriptMenuItem[] GetSavedScriptMenuItems()
        {
            return m_menuItems.GetAll().ToArray();
        }

        /// <summary>
        /// Saves the items (one without an id gets one).
        /// </summary>
        public void SaveScriptMenuItems( IEnumerable<ScriptMenuItem> items )
        {
            foreach( ScriptMenuItem item in items ?? new ScriptMenuItem[0] )
            {
                item.ID = string.IsNullOrEmpty( item.ID ) ? Guid.NewGuid().ToString( "N" ) : item.ID;
                m_menuItems.Save( item.ID, item );
            }
        }

        public void DeleteScriptMenuItems( IEnumerable<string> ids )
        {
            foreach( string id in ids ?? new string[0] )
            {
                m_menuItems.Delete( id );
            }
        }

        /// <summary>
        /// The items of an import file: a JSON array of menu items, at a path relative to the repository.
        /// </summary>
        public ScriptMenuItem[] ReadImportFile( string file )
        {
            return JsonConvert.DeserializeObject<ScriptMenuItem[]>( File.ReadAllText( Path.Combine( m_repository.Root, file ) ) ) ?? new ScriptMenuItem[0];
        }
    }
}
