using Deadline.ProxyServer.API.ServiceModels;
using Microsoft.AspNetCore.Mvc;
using Deadline.LicenseForwarder;
using DeadlineRCS.LegacyControllers.Base;
using Deadline.ProxyServer.API.ServiceModels.LicenseForwarderModels;

namespace DeadlineRCS.LegacyControllers.DataBase
{
	/// <summary>
	/// License Forwarders Controller that serves incoming requests sent base off of HttpMethod and the custom 'Route' endpoints.<br />
	/// This inherits <c>BaseLegacyController</c> in order to interact with LegacyService to call common functions faster.
	/// </summary>
	[ApiController]
	[Route( "/db/licenseforwarders" )]
	public class LicenseForwardersController : BaseLegacyController
	{
		#region GET methods

		/// <summary>
		/// Gets LicenseForwarderInfo.
		/// </summary>
		/// <param name="licenseForwarderName">Name of forwarder info.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested LicenseForwarderInfo.</returns>
		[Route( "info/{licenseForwarderName}" )]
		[HttpGet]
		public LicenseForwarderInfo GetLicenseForwarderInfo([FromRoute] string licenseForwarderName, [FromQuery] bool invalidateCache) =>
			LegacyService.GetLicenseForwarderInfo( licenseForwarderName, invalidateCache );

		/// <summary>
		/// Checks if LicenseForwarder exists.
		/// </summary>
		/// <param name="licenseForwarderName">Name of forwarder info.</param>
		/// <returns>bool</returns>
		[Route( "exist/{licenseForwarderName}" )]
		[HttpGet]
		public bool LicenseForwarderExists( [FromRoute] string licenseForwarderName ) =>
			LegacyService.LicenseForwarderExists( licenseForwarderName );

		/// <summary>
		/// Gets LicenseForwarderInfos.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <param name="licenseForwarderNames">Name of infos.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "infos" )]
		[HttpPost]
		public DataBatch<LicenseForwarderInfo> GetLicenseForwarderInfos( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] licenseForwarderNames ) =>
			LegacyService.GetLicenseForwarderInfos( licenseForwarderNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets LicenseForwarderInfoSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <param name="licenseForwarderNames">Name of infos.</param>
		/// <returns>Requested Databatch.</returns>
		[Route( "infosettings" )]
		[HttpPost]
		public DataBatch<LicenseForwarderInfoSettings> GetLicenseForwarderInfoSettings( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] licenseForwarderNames ) =>
			LegacyService.GetLicenseForwarderInfoSettings( licenseForwarderNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets the active LicenseForwarderInfos for the region given in the query string.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "activeinregion" )]
		[HttpPost]
		public DataBatch<LicenseForwarderInfo> GetActiveLicenseForwarderForRegion( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID )
		{
			// The region is read by hand from the query string rather than bound as a parameter.
			// If "regionName" is absent, null is passed to the service.
			string region = Request.Query["regionName"];
			return LegacyService.GetActiveLicenseForwarderForRegion( region, invalidateCache, transactionID );
		}

		/// <summary>
		/// Gets ModifiedLicenseForwardersModel.
		/// </summary>
		/// <param name="data">ModifiedLicenseForwardersModel.</param>
		/// <returns>ModifiedLicenseForwardersModel.</returns>
		[Route( "modified" )]
		[HttpPost]
		public ModifiedLicenseForwardersModel GetModifiedLicenseForwarders( [FromBody] ModifiedLicenseForwardersModel data ) =>
			LegacyService.GetModifiedLicenseForwarders( data );

		/// <summary>
		/// Gets licenseForwarder names.
		/// </summary>
		/// <returns>DataBatch of names.</returns>
		[Route( "names" )]
		[HttpGet]
		public DataBatch<string> GetLicenseForwarderNames()
		{
			bool invalidateCache = false;
			// A missing flag leaves invalidateCache false. A flag that is present but not "true"
			// or "false" forces a cache refresh, while a parseable value is used as given.
			if ( Request.Query.ContainsKey( "invalidateCache" ) && !bool.TryParse( Request.Query["invalidateCache"], out invalidateCache ) )
				invalidateCache = true;
			// If the transactionID key is absent, the indexer yields an empty value that converts
			// to null, and null is passed through.
			string transactionID = Request.Query["transactionID"];
			return LegacyService.GetLicenseForwarderNames( invalidateCache, transactionID );
		}

		/// <summary>
		/// Gets primary LicenseForwarderSettings.
		/// </summary>
		/// <returns>Requested LicenseForwarderSettings.</returns>
		[Route( "settings/primary" )]
		[HttpGet]
		public LicenseForwarderSettings GetPrimaryLicenseForwarderSettings()
		{
			// This endpoint reads the region from the "region" key, while the activeinregion
			// endpoint reads "regionName". Clients must send the key each endpoint expects.
			string region = Request.Query["region"];
			// Unlike the names endpoint, a missing flag also fails TryParse here, so this endpoint
			// refreshes the cache by default. Only an explicit "false" keeps cached data.
			if ( !bool.TryParse( Request.Query["invalidateCache"], out bool invalidateCache ) )
				invalidateCache = true;
			return LegacyService.GetPrimaryLicenseForwarderSettings( region, invalidateCache );
		}

		#endregion

		#region POST methods

		/// <summary>
		/// Saves LicenseForwarderInfos.
		/// </summary>
		/// <param name="licenseForwarderInfos">LicenseForwarderInfos to save.</param>
		/// <returns>True. Always.</returns>
		[Route( "info/save" )]
		[HttpPost]
		public bool SaveLicenseForwarderInfos( [FromBody] LicenseForwarderInfo[] licenseForwarderInfos )
		{
			LegacyService.SaveLicenseForwarderInfos( licenseForwarderInfos );
			// The result does not depend on the save. A failed save can only reach the client as
			// an exception, never as false.
			return true;
		}

		/// <summary>
		/// Deletes LicenseForwarders.
		/// </summary>
		/// <param name="licenseForwarderNames">Names of LicenseForwarders to delete.</param>
		/// <returns>True. Always.</returns>
		[Route( "delete" )]
		[HttpPost]
		public bool DeleteLicenseForwarders( [FromBody] string[] licenseForwarderNames )
		{
			LegacyService.DeleteLicenseForwarders( licenseForwarderNames );
			// As with saving, true is returned whatever the delete did. Callers cannot tell a
			// missing name from a deleted one.
			return true;
		}

		/// <summary>
		/// Saves LicenseForwarderSettings.
		/// </summary>
		/// <param name="licenseForwarderSettings">LicenseForwarderSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "settings/save" )]
		[HttpPost]
		public bool SaveLicenseForwarderSettings( [FromBody] LicenseForwarderSettings[] licenseForwarderSettings ) =>
			LegacyService.SaveLicenseForwarderSettings( licenseForwarderSettings );

		/// <summary>
		/// Gets list of LicenseForwarderSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <param name="licenseForwarderNames">Names of LicenseForwarderSettings to get.</param>
		/// <returns>Requested list of LicenseForwarderSettings.</returns>
		[Route( "settings" )]
		[HttpPost]
		public DataBatch<LicenseForwarderSettings> GetLicenseForwarderSettingsList( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] licenseForwarderNames ) =>
			LegacyService.GetLicenseForwarderSettingsList( licenseForwarderNames, invalidateCache, transactionID );

		#endregion
	}
}
