using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Plugins;
using Deadline.ProxyServer.API.ServiceModels.PluginModels;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
	/// <summary>
	/// Plugins Controller that serves incoming requests sent base off of HttpMethod and the custom 'Route' endpoints.<br />
	/// This inherits <c>BaseLegacyController</c> in order to interact with LegacyService to call common functions faster.
	/// </summary>
	[ApiController]
	[Route( "/db/plugins" )]
	public class PluginsController : BaseLegacyController
	{
		#region GET methods

		/// <summary>
		/// Gets plugin class config settings.
		/// </summary>
		/// <param name="pluginName">Plugin who's config settings to get.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested PluginConfigSettings.</returns>
		[Route( "config/{pluginName}" )]
		[HttpGet]
		public PluginConfigSettings GetPluginConfigurationSettings( [FromRoute] string pluginName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetPluginConfigurationSettings( pluginName, invalidateCache );

		/// <summary>
		/// Gets event plugin config settings.
		/// </summary>
		/// <param name="pluginName">Plugin who's config settings to get.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested PluginConfigSettings.</returns>
		[Route( "event/config/{pluginName}" )]
		[HttpGet]
		public PluginConfigSettings GetEventPluginConfigurationSettings( [FromRoute] string pluginName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetEventPluginConfigurationSettings( pluginName, invalidateCache );
		
		#endregion

		#region POST methods

		/// <summary>
		/// Gets event plugin config settings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="pluginNames">Plugins who's config settings to get.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "event/config/list" )]
		[HttpPost]
		public DataBatch<PluginConfigSettings> GetEventPluginConfigurationSettingsList( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] pluginNames ) =>
			LegacyService.GetEventPluginConfigurationSettingsList( pluginNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets plugin class config settings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="pluginNames">Names of plugins who's config settings to get.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "config/list" )]
		[HttpPost]
		public DataBatch<PluginConfigSettings> GetPluginConfigurationSettingsList( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] pluginNames ) =>
			LegacyService.GetPluginConfigurationSettingsList( pluginNames, invalidateCache, transactionID );

		/// <summary>
		/// Saves balancer plugin config settings.
		/// </summary>
		/// <param name="configSettings">PluginConfigSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "balancer/config/save" )]
		[HttpPost]
		public bool SaveBalancerPluginConfigurationSettings( [FromBody] PluginConfigSettings configSettings ) =>
			LegacyService.SaveBalancerPluginConfigurationSettings( configSettings );

		/// <summary>
		/// Gets balancer plugin class config settings.
		/// </summary>
		/// <param name="pluginName">Plugin who's config settings to get.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested PluginConfigSettings.</returns>
		[Route( "balancer/config/{pluginName}" )]
		[HttpGet]
		public PluginConfigSettings GetBalancerPluginConfigurationSettings( [FromRoute] string pluginName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetBalancerPluginConfigurationSettings( pluginName, invalidateCache );

		/// <summary>
		/// Saves plugin class config settings.
		/// </summary>
		/// <param name="configSettings">PluginConfigSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "config/save" )]
		[HttpPost]
		public bool SavePluginConfigurationSettings( [FromBody] PluginConfigSettings configSettings ) =>
			LegacyService.SavePluginConfigurationSettings( configSettings );

		/// <summary>
		/// Saves event plugin class config settings.
		/// </summary>
		/// <param name="configSettings">PluginConfigSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "event/config/save" )]
		[HttpPost]
		public bool SaveEventPluginConfigurationSettings( [FromBody] PluginConfigSettings configSettings ) =>
			LegacyService.SaveEventPluginConfigurationSettings( configSettings );

		/// <summary>
		/// Removes metadata for plugin config.
		/// </summary>
		/// <param name="configSettingsModel">RemovePluginConfigSettingsModel.</param>
		/// <returns>Whether or not it successfully removed.</returns>
		[Route( "event/meta/remove" )]
		[HttpPost]
		public bool RemoveEventPluginMetaData( [FromBody] RemovePluginConfigSettingsModel configSettingsModel ) =>
			LegacyService.RemoveEventPluginMetaData( configSettingsModel );

		/// <summary>
		/// Saves metadata for plugin config.
		/// </summary>
		/// <param name="configSettingsModel">SavePluginConfigSettingsModel to save.</param>
		/// <returns>Whether or not it successfully saves.</returns>
		[Route( "event/meta/save" )]
		[HttpPost]
		public bool SaveEventPluginMetaData( [FromBody] SavePluginConfigSettingsModel configSettingsModel ) =>
			LegacyService.SaveEventPluginMetaData( configSettingsModel );

		#endregion
	}
}
