using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
	/// <summary>
	/// Proxy Servers Controller that serves incoming requests sent base off of HttpMethod and the custom 'Route' endpoints.<br />
	/// This inherits <c>BaseLegacyController</c> in order to interact with LegacyService to call common functions faster.
	/// </summary>
	[ApiController]
	[Route( "/db/proxyservers" )]
	public class ProxyServersController : BaseLegacyController
	{
		#region GET methods

		/// <summary>
		/// Gets ProxyServerInfoSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="proxyNames">Names of proxies.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "infosettings" )]
		[HttpPost]
		public DataBatch<ProxyServerInfoSettings> GetProxyServerInfoSettings( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] proxyNames ) =>
			LegacyService.GetProxyServerInfoSettings( proxyNames, invalidateCache, transactionID );
		
		/// <summary>
		/// Gets modified ProxyServers.
		/// </summary>
		/// <param name="data">ModifiedProxyServersModel to get.</param>
		/// <returns>Requested ModifiedProxyServersModel.</returns>
		[Route( "modified" )]
		[HttpPost]
		public ModifiedProxyServersModel GetModifiedProxyServers( [FromBody] ModifiedProxyServersModel data ) =>
			LegacyService.GetModifiedProxyServers( data );
		
		/// <summary>
		/// Gets ProxyServerInfos.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="proxyNames">Names of proxies.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "infos" )]
		[HttpPost]
		public DataBatch<ProxyServerInfo> GetProxyServerInfos( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] proxyNames ) =>
			LegacyService.GetProxyServerInfos( proxyNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets proxy server names.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "names" )]
		[HttpGet]
		public DataBatch<string> GetProxyServerNames( [FromQuery] bool invalidateCache, [FromQuery] string transactionID ) =>
			LegacyService.GetProxyServerNames( invalidateCache, transactionID );

		#endregion

		#region POST methods

		/// <summary>
		/// Save ProxyServerInfo.
		/// </summary>
		/// <param name="proxyServerInfo">ProxyServerInfos to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "infos/save" )]
		[HttpPost]
		public bool SaveProxyServerInfos( [FromBody] ProxyServerInfo[] proxyServerInfo ) =>
			LegacyService.SaveProxyServerInfos( proxyServerInfo );

		/// <summary>
		/// Saves ProxyServerSettings.
		/// </summary>
		/// <param name="proxyServerSettings">ProxyServerSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "settings/save" )]
		[HttpPost]
		public bool SaveProxyServerSettings( [FromBody] ProxyServerSettings[] proxyServerSettings ) =>
			LegacyService.SaveProxyServerSettings( proxyServerSettings );

		/// <summary>
		/// Gets list of ProxyServerSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="proxyNames">ProxyServerSetting names to get.</param>
		/// <returns>Requested list of ProxyServerSettings.</returns>
		[Route( "settings" )]
		[HttpPost]
		public DataBatch<ProxyServerSettings> GetProxyServerSettingsList( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] proxyNames ) =>
			LegacyService.GetProxyServerSettingsList( proxyNames, invalidateCache, transactionID );

		/// <summary>
		/// Delete proxy servers.
		/// </summary>
		/// <param name="proxyNames">Proxy server names to delete.</param>
		/// <returns>Whether or not it successfully deleted.</returns>
		[Route( "settings/delete" )]
		[HttpPost]
		public bool DeleteProxyServers( [FromBody] string[] proxyNames ) =>
			LegacyService.DeleteProxyServers( proxyNames );

		#endregion
	}
}
