using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Pulses;
using DeadlineRCS.LegacyControllers.Base;
using Deadline.Reports;
using Deadline.ProxyServer.API.ServiceModels.PulseModels;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.LegacyControllers.DataBase
{
	/// <summary>
	/// Pulses Controller that serves incoming requests sent base off of HttpMethod and the custom 'Route' endpoints.<br />
	/// This inherits <c>BaseLegacyController</c> in order to interact with LegacyService to call common functions faster.
	/// </summary>
	[ApiController]
	[Route( "/db/pulse" )]
	public class PulsesController : BaseLegacyController
	{
		#region GET methods

		/// <summary>
		/// Gets primary PulseSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested PulseSettings.</returns>
		[Route( "primary/settings" )]
		[HttpGet]
		public PulseSettings GetPrimaryPulseSettings( [FromQuery] bool invalidateCache ) =>
			LegacyService.GetPrimaryPulseSettings( invalidateCache );

		/// <summary>
		/// Gets PulseInfos.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="pulseNames">Names of Pulses.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "infos" )]
		[HttpPost]
		public DataBatch<PulseInfo> GetPulseInfos( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] pulseNames ) =>
			LegacyService.GetPulseInfos( pulseNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets ModifiedPulseModel.
		/// </summary>
		/// <param name="data">ModifiedPulseModel.</param>
		/// <returns>Requested ModifiedPulseModels.</returns>
		[Route( "modified" )]
		[HttpPost]
		public ModifiedPulseModel GetModifiedPulses( [FromBody] ModifiedPulseModel data ) =>
			LegacyService.GetModifiedPulses( data );

		/// <summary>
		/// Gets PulseNames. Returns a databatch for the sake of staying equal to DB
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "names" )]
		[HttpGet]
		public DataBatch<string> GetPulseNames( [FromQuery] bool invalidateCache, [FromQuery] string transactionID ) =>
			LegacyService.GetPulseNames( invalidateCache, transactionID );

		/// <summary>
		/// Gets HistoryCollection of PulseReports.
		/// </summary>
		/// <param name="pulseName">Name of pulse.</param>
		/// <returns>Requested HistoryCollection.</returns>
		[Route( "report/{pulseName}" )]
		[HttpGet]
		public HistoryCollection GetPulseReports( [FromRoute] string pulseName ) =>
			LegacyService.GetPulseReports( pulseName );

		/// <summary>
		/// Gets PulseSettings.
		/// </summary>
		/// <param name="pulseName">Name of pulse settings.</param>
		/// <param name="invalidateCache">Whether to invalidateCache.</param>
		/// <returns>Requested PulseSettings.</returns>
		[Route( "settings/{pulseName}" )]
		[HttpGet]
		public PulseSettings GetPulseSettings( [FromRoute] string pulseName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetPulseSettings( pulseName, invalidateCache );

		/// <summary>
		/// Gets PulseInfo.
		/// </summary>
		/// <param name="pulseName">Name of pulse info.</param>
		/// <param name="invalidateCache">Whether to invalidateCache.</param>
		/// <returns>Requested PulseInfo.</returns>
		[Route( "info/{pulseName}" )]
		[HttpGet]
		public PulseInfo GetPulseInfo( [FromRoute] string pulseName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetPulseInfo( pulseName, invalidateCache );

		/// <summary>
		/// Checks if Pulse exists.
		/// </summary>
		/// <param name="pulseName">Pulse name.</param>
		/// <returns>bool</returns>
		[Route( "exist/{pulseName}" )]
		[HttpGet]
		public bool PulseExists( [FromRoute] string pulseName ) =>
			LegacyService.PulseExists( pulseName );

		#endregion

		#region POST methods

		/// <summary>
		/// Saves PulseInfos.
		/// </summary>
		/// <param name="pulseInfos">PulseInfos to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "info/save" )]
		[HttpPost]
		public bool SavePulseInfos( [FromBody] PulseInfo[] pulseInfos ) =>
			LegacyService.SavePulseInfos( pulseInfos );

		/// <summary>
		/// Gets PulseInfoSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="pulseNames">Names of Pulses.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "infosettings" )]
		[HttpPost]
		public DataBatch<PulseInfoSettings> GetPulseInfoSettings( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] pulseNames ) =>
			LegacyService.GetPulseInfoSettings( pulseNames, invalidateCache, transactionID );

		/// <summary>
		/// Gets list of PulseSettings.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">ID of transaction.</param>
		/// <param name="pulseNames">PulseSettings to get.</param>
		/// <returns>Requested list of PulseSettings.</returns>
		[Route( "settings/list" )]
		[HttpPost]
		public DataBatch<PulseSettings> GetPulseSettingsList( [FromQuery] bool invalidateCache,
			[FromQuery] string transactionID, [FromBody] string[] pulseNames ) =>
			LegacyService.GetPulseSettingsList( pulseNames, invalidateCache, transactionID );

		/// <summary>
		/// Saves PulseSettings.
		/// </summary>
		/// <param name="settingsList">PulseSettings to save.</param>
		/// <returns>Whether or not it successfully saved.</returns>
		[Route( "settings/save" )]
		[HttpPost]
		public bool SavePulseSettings( [FromBody] PulseSettings[] settingsList ) =>
			LegacyService.SavePulseSettings( settingsList );

		/// <summary>
		/// Deletes pulse. Always returns true.
		/// </summary>
		/// <param name="pulseNames">Pulses to delete.</param>
		/// <returns>True.</returns>
		[Route( "delete" )]
		[HttpPost]
		public bool DeletePulses( [FromBody] string[] pulseNames ) =>
			LegacyService.DeletePulses( pulseNames );

		/// <summary>
		/// Adds PulseReport entries.
		/// </summary>
		/// <param name="pulsName">Pulse to save entry for.</param>
		/// <param name="maxEntries">Maximum entries to save.</param>
		/// <param name="entries">PulseReports to save.</param>
		/// <returns>Whether or not the entries were added.</returns>
		[Route( "history" )]
		[HttpPost]
		public bool AddPulseHistoryEntries( [FromQuery] string pulsName, [FromQuery] int maxEntries, [FromBody] HistoryEntry[] entries ) =>
			LegacyService.AddPulseHistoryEntries( entries, pulsName, maxEntries );
		#endregion
	}
}
