using Deadline.ProxyServer.API.ServiceModels;
using Microsoft.AspNetCore.Mvc;
using Deadline.LimitGroups;
using DeadlineRCS.LegacyControllers.Base;
using Deadline.ProxyServer.API.ServiceModels.LimitGroupModels;

namespace DeadlineRCS.LegacyControllers.DataBase
{
	/// <summary>
	/// Limit Groups Controller that serves incoming requests sent base off of HttpMethod and the custom 'Route' endpoints.<br />
	/// This inherits <c>BaseLegacyController</c> in order to interact with LegacyService to call common functions faster.
	/// </summary>
	[ApiController]
	[Route( "/db/limitgroups" )]
	public class LimitGroupsController : BaseLegacyController
	{
		#region GET methods

		/// <summary>
		/// Gets LimitGroup.
		/// </summary>
		/// <param name="groupName">Name of LimitGroup.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <returns>Requested LimitGroup.</returns>
		[Route( "group/{groupName}" )]
		[HttpGet]
		public LimitGroup GetLimitGroup( [FromRoute] string groupName, [FromQuery] bool invalidateCache ) =>
			LegacyService.GetLimitGroup( groupName, invalidateCache );

		/// <summary>
		/// Gets LimitGroups that have been modified since last time.
		/// </summary>
		/// <param name="lastAutoUpdate">Last auto update.</param>
		/// <param name="lastDeletion">last deletion.</param>
		/// <returns>Modified LimitGroups.</returns>
		[Route( "modified" )]
		[HttpGet]
		public ModifiedLimitGroupModel GetModifiedLimitGroups( [FromQuery] string lastAutoUpdate, [FromQuery] string lastDeletion ) =>
			LegacyService.GetModifiedLimitGroups( lastAutoUpdate, lastDeletion );

		/// <summary>
		/// Get LimitGroup stubs that exist.
		/// </summary>
		/// <param name="groupName">Name of group.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "stub/{groupName}" )]
		[HttpGet]
		public DataBatch<LimitGroupStub> FindStubsForLimit( [FromRoute] string groupName, [FromQuery] string transactionID )
			=> LegacyService.FindStubsForLimit( groupName, transactionID );

		/// <summary>
		/// Gets name of all LimitGroups.
		/// </summary>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "names" )]
		[HttpGet]
		public DataBatch<string> GetLimitGroupNames( [FromQuery] bool invalidateCache, [FromQuery] string transactionID ) =>
			LegacyService.GetLimitGroupNames( invalidateCache, transactionID );

		/// <summary>
		/// Gets LimitGroups by type.
		/// </summary>
		/// <param name="type">LimitGroups type.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "groups/bytype" )]
		[HttpGet]
		public DataBatch<LimitGroup> GetLimitGroupsByType( [FromQuery] LimitGroupType type, [FromQuery] bool invalidateCache, [FromQuery] string transactionID ) =>
			LegacyService.GetLimitGroupsByType( type, invalidateCache, transactionID );

		/// <summary>
		/// Gets names of LimitGroups based on input type.
		/// </summary>
		/// <param name="type">Type of LimitGroups.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "names/type" )]
		[HttpGet]
		public DataBatch<string> GetLimitGroupNamesByType( [FromQuery] LimitGroupType type, [FromQuery] bool invalidateCache, [FromQuery] string transactionID ) =>
			LegacyService.GetLimitGroupNamesByType( type, invalidateCache, transactionID );

		/// <summary>
		/// Deletes orphaned stub.
		/// </summary>
		/// <param name="limitName">Name of LimitStub.</param>
		/// <param name="holderName">Name of holder.</param>
		/// <returns>True.</returns>
		[Route( "orphaned" )]
		[HttpGet]
		public bool DeleteOrphanedStub( [FromQuery] string limitName, [FromQuery] string holderName ) =>
			LegacyService.DeleteOrphanedStub( limitName, holderName );

		/// <summary>
		/// Resets LimitGroup usage count.
		/// </summary>
		/// <param name="groupName">LimitGroup name to reset.</param>
		/// <returns>True.</returns>
		[Route( "reset/{groupName}" )]
		[HttpGet]
		public bool ResetLimitGroupUsageCount( [FromRoute] string groupName ) =>
			LegacyService.ResetLimitGroupUsageCount( groupName );

		/// <summary>
		/// Forcibly return LimitGroup stub.
		/// </summary>
		/// <param name="limitName">LimitGroup stub name.</param>
		/// <param name="holderName">Name of holder that has input stub.</param>
		/// <param name="decreaseLimitUse">How much to decrease the limit use.</param>
		/// <param name="inOverage">Whether or not it is in overage.</param>
		/// <returns>True.</returns>
		[Route( "stub/force" )]
		[HttpGet]
		public bool ForceReturnStub( [FromQuery] string limitName, [FromQuery] string holderName,
			[FromQuery] int decreaseLimitUse, [FromQuery] bool inOverage ) =>
			LegacyService.ForceReturnStub( limitName, holderName, decreaseLimitUse, inOverage );

		/// <summary>
		/// Return a LimitGroup stub.
		/// </summary>
		/// <param name="limitName">LimitGroup stub name.</param>
		/// <param name="holderName">Name of holder that has input stub.</param>
		/// <returns>True.</returns>
		[Route( "stub/return" )]
		[HttpGet]
		public bool ReturnStub( [FromQuery] string limitName, [FromQuery] string holderName ) =>
			LegacyService.ReturnStub( limitName, holderName );

		/// <summary>
		/// Repairs LimitGroup usage.
		/// </summary>
		/// <param name="name">Name of LimitGroup.</param>
		/// <param name="usageOffset">Usage offset.</param>
		/// <param name="overageOffset">Overage offset.</param>
		/// <returns>True.</returns>
		[Route( "usagerepair" )]
		[HttpGet]
		public bool RepairLimitGroupUsage( [FromQuery] string name, [FromQuery] int usageOffset, [FromQuery] int overageOffset ) =>
			LegacyService.RepairLimitGroupUsage( name, usageOffset, overageOffset );

		#endregion

		#region POST methods

		/// <summary>
		/// Finds stubs that exist in input LimitGroups.
		/// </summary>
		/// <param name="transactionID">Name of transaction.</param>
		/// <param name="names">Names of LimitGroups.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "find/groups" )]
		[HttpPost]
		public DataBatch<LimitGroupStub> FindStubsForLimitGroups( [FromQuery] string transactionID, [FromBody] string[] names )
			=> LegacyService.FindStubsForLimitGroups( names, transactionID );

		/// <summary>
		/// Gets requested LimitGroups.
		/// </summary>
		/// <param name="fields">Special fields.</param>
		/// <param name="invalidateCache">Whether to invalidate cache.</param>
		/// <param name="transactionID">Name of transaction.</param>
		/// <param name="groupNames">Names of LimitGroups to search for.</param>
		/// <returns>Requested DataBatch.</returns>
		[Route( "groups" )]
		[HttpPost]
		public DataBatch<LimitGroup> GetLimitGroups( [FromQuery] string fields,
			[FromQuery] bool invalidateCache, [FromQuery] string transactionID, [FromBody] string[] groupNames ) =>
			LegacyService.GetLimitGroups( groupNames, fields, invalidateCache, transactionID );

		/// <summary>
		/// Delete LimitGroups.
		/// </summary>
		/// <param name="names">Name of LimitGroups to delete.</param>
		/// <returns>True.</returns>
		[Route( "group/delete" )]
		[HttpPost]
		public bool DeleteLimitGroups( [FromBody] string[] names ) =>
			LegacyService.DeleteLimitGroups( names );

		/// <summary>
		/// Checkout stub of LimitGroup.
		/// </summary>
		/// <param name="holderName">Name of holder.</param>
		/// <param name="limitUse">Amount of limit uses.</param>
		/// <param name="limitGroup">LimitGroup to checkout.</param>
		/// <returns>LimitGroupStub.</returns>
		[Route( "stub/checkout" )]
		[HttpPost]
		public LimitGroupStub CheckoutStub( [FromQuery] string holderName, [FromQuery] int limitUse, [FromBody] LimitGroup limitGroup ) =>
			LegacyService.CheckoutStub( limitGroup, holderName, limitUse );

		/// <summary>
		/// Saves LimitGroup.
		/// </summary>
		/// <param name="limitGroup">LimitGroup to save.</param>
		/// <returns>True</returns>
		[Route( "group/save" )]
		[HttpPost]
		public bool SaveLimitGroup( [FromBody] LimitGroup limitGroup ) =>
			LegacyService.SaveLimitGroup( limitGroup );

		/// <summary>
		/// Updates LimitGroup properties.
		/// </summary>
		/// <param name="limitGroup">LimitGroup to update with current changes.</param>
		/// <returns>True.</returns>
		[Route( "update" )]
		[HttpPost]
		public bool UpdateLimitGroupProperties( [FromBody] LimitGroup limitGroup ) =>
			LegacyService.UpdateLimitGroupProperties( limitGroup );

		#endregion
	}
}
