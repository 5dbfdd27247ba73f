using System.Collections.Generic;
using System.IO;

using Deadline.Scripting;

namespace Deadline.Configuration.Plugins
{
    /// <summary>
    /// The render plugins that this process has loaded from the repository's plugins folder.
    /// </summary>
    public partial class PluginManager
    {
        private static PluginManager m_instance;

        private readonly Dictionary<string, DeadlinePlugin> m_plugins = new Dictionary<string, DeadlinePlugin>();

        public static PluginManager GetInstance()
        {
            return m_instance ??= new PluginManager();
        }

        /// <summary>
        /// The plugin of that name in the repository, loaded (again, after DeallocateVersion) from its folder
        /// plugins/&lt;name&gt;/&lt;name&gt;.py (cloud/ for the Balancer).
        /// </summary>
        public DeadlinePlugin GetPlugin( string repositoryRoot, string pluginName )
        {
            lock( m_plugins )
            {
                if( !m_plugins.TryGetValue( pluginName, out DeadlinePlugin plugin ) )
                {
                    string folder = Path.Combine( repositoryRoot, s_versionType == VersionType.BALANCER ? "cloud" : "plugins", pluginName );
                    if( !File.Exists( Path.Combine( folder, pluginName + ".py" ) ) )
                    {
                        throw new FileNotFoundException( "The repository has no plugin \"" + pluginName + "\" (looked for " + Path.Combine( folder, pluginName + ".py" ) + ")." );
                    }
                    DeadlineScriptManager scripts = DeadlineScriptManager.GetInstance();
                    scripts.AddSearchPath( folder );
                    scripts.ImportModule( pluginName, true );
                    plugin = new DeadlinePlugin( pluginName );
                    m_plugins[pluginName] = plugin;
                }
                return plugin;
            }
        }

        /// <summary>
        /// Lets go of the loaded plugins, so that the next use loads them anew.
        /// </summary>
        public void DeallocateVersion( bool unused )
        {
            lock( m_plugins )
            {
                m_plugins.Clear();
            }
        }
    }
}
