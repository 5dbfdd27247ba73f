using System.Collections.Generic;
using System.Linq;

using Deadline.Plugins;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.PluginModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The configuration of the repository's render, event and balancer plugins (/db/plugins).
    /// </summary>
    public partial class ProxyWebService
    {
        private static PluginStorage Plugins => DataController.PluginStorage;

        public PluginConfigSettings GetPluginConfigurationSettings( string pluginName, bool invalidateCache )
        {
            // The kind constant picks which of the three plugin sets is read; the saves below use
            // the same three.
            return Plugins.GetPluginConfigSettings( PluginStorage.Plugins, pluginName );
        }

        public PluginConfigSettings GetEventPluginConfigurationSettings( string pluginName, bool invalidateCache )
        {
            return Plugins.GetPluginConfigSettings( PluginStorage.EventPlugins, pluginName );
        }

        public PluginConfigSettings GetBalancerPluginConfigurationSettings( string pluginName, bool invalidateCache )
        {
            return Plugins.GetPluginConfigSettings( PluginStorage.BalancerPlugins, pluginName );
        }

        public DataBatch<PluginConfigSettings> GetPluginConfigurationSettingsList( string[] pluginNames, bool invalidateCache, string transactionID )
        {
            // A null list gives an empty batch. Names with no settings are dropped, so the results
            // don't line up with the names by position.
            return Batch( ( pluginNames ?? new string[0] ).Select( n => GetPluginConfigurationSettings( n, invalidateCache ) ).Where( s => s != null ), transactionID );
        }

        public DataBatch<PluginConfigSettings> GetEventPluginConfigurationSettingsList( string[] pluginNames, bool invalidateCache, string transactionID )
        {
            return Batch( ( pluginNames ?? new string[0] ).Select( n => GetEventPluginConfigurationSettings( n, invalidateCache ) ).Where( s => s != null ), transactionID );
        }

        /// <summary>
        /// Saves nothing and returns false for null settings. This is how an unknown plugin in the
        /// metadata calls below ends as false.
        /// </summary>
        private static bool SavePluginConfigurationSettings( string kind, PluginConfigSettings configSettings )
        {
            if( configSettings != null )
            {
                Plugins.SavePluginConfigSettings( kind, configSettings );
            }
            return configSettings != null;
        }

        public bool SavePluginConfigurationSettings( PluginConfigSettings configSettings )
        {
            return SavePluginConfigurationSettings( PluginStorage.Plugins, configSettings );
        }

        public bool SaveEventPluginConfigurationSettings( PluginConfigSettings configSettings )
        {
            return SavePluginConfigurationSettings( PluginStorage.EventPlugins, configSettings );
        }

        public bool SaveBalancerPluginConfigurationSettings( PluginConfigSettings configSettings )
        {
            return SavePluginConfigurationSettings( PluginStorage.BalancerPlugins, configSettings );
        }

        public bool SaveEventPluginMetaData( SavePluginConfigSettingsModel configSettingsModel )
        {
            PluginConfigSettings settings = GetEventPluginConfigurationSettings( configSettingsModel?.PluginName, true );
            // With no settings the loop runs over nothing, so the model's metadata is not read.
            // Existing keys are overwritten and new ones added.
            foreach( var pair in settings == null ? new Dictionary<string, string>() : configSettingsModel.MetaData )
            {
                settings.MetaData[pair.Key] = pair.Value;
            }
            return SaveEventPluginConfigurationSettings( settings );
        }

        public bool RemoveEventPluginMetaData( RemovePluginConfigSettingsModel configSettingsModel )
        {
            PluginConfigSettings settings = GetEventPluginConfigurationSettings( configSettingsModel?.PluginName, true );
            // With no settings the loop runs over nothing, so the model's keys are not read.
            foreach( string key in settings == null ? new string[0] : configSettingsModel.Keys )
            {
                settings.MetaData.Remove( key );
            }
            // Saved back even when no key was present.
            return SaveEventPluginConfigurationSettings( settings );
        }
    }
}
