using System;
using System.IO;

using Deadline.Controllers;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Plugins
{
    /// <summary>
    /// The configuration of the repository's plugins of each kind (the folder they are in: plugins, events or
    /// balancer): the settings saved in the database over those of the plugin's &lt;name&gt;.ini (Key=Value
    /// lines), and its icon &lt;name&gt;.png.
    /// </summary>
    public class PluginStorage
    {
        public const string Plugins = "plugins";
        public const string EventPlugins = "events";
        public const string BalancerPlugins = "balancer";

        private readonly MongoDatabase m_database;
        private readonly RepositoryStorage m_repository;

        public PluginStorage( MongoDatabase database, RepositoryStorage repository )
        {
            m_database = database;
            m_repository = repository;
        }

        private MongoGenericStorage<PluginConfigSettings> Saved( string kind )
        {
            return new MongoGenericStorage<PluginConfigSettings>( m_database, kind + "Configuration" );
        }

        /// <summary>
        /// The plugin's configuration; null when it has neither a folder nor saved settings.
        /// </summary>
        public PluginConfigSettings GetPluginConfigSettings( string kind, string name )
        {
            PluginConfigSettings settings = Saved( kind ).Get( name ?? "" );
            string folder = Path.Combine( m_repository.Root, kind, name ?? "" );
            if( settings == null && !Directory.Exists( folder ) )
            {
                return null;
            }
            settings ??= new PluginConfigSettings { Name = name };
            string file = Path.Combine( folder, name + ".ini" );
            foreach( string line in File.Exists( file ) ? File.ReadAllLines( file ) : new string[0] )
            {
                int equals = line.IndexOf( '=' );
                if( equals > 0 )
                {
                    settings.Settings.TryAdd( line.Substring( 0, equals ).Trim(), line.Substring( equals + 1 ).Trim() );
                }
            }
            file = Path.Combine( folder, name + ".png" );
            if( settings.Icon == "" && File.Exists( file ) )
            {
                settings.Icon = Convert.ToBase64String( File.ReadAllBytes( file ) );
            }
            return settings;
        }

        public void SavePluginConfigSettings( string kind, PluginConfigSettings settings )
        {
            Saved( kind ).Save( settings.Name, settings );
        }

        /// <summary>
        /// Copies the pre-load scripts (*PreLoad.py) of the plugin in the repository's plugin folder given into the
        /// destination folder.
        /// </summary>
        public void GetPreLoadScripts( string pluginFolder, string destFolder, bool overwrite )
        {
            string folder = Path.Combine( m_repository.Root, Plugins, pluginFolder );
            foreach( string file in Directory.Exists( folder ) ? Directory.GetFiles( folder, "*PreLoad.py" ) : new string[0] )
            {
                File.Copy( file, Path.Combine( destFolder, Path.GetFileName( file ) ), overwrite );
            }
        }
    }
}
