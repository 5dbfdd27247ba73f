using System;
using System.Linq;

using Deadline.Controllers;
using Deadline.LimitGroups;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.LimitGroupModels;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/limitgroups: the limit groups and their stubs, in the LimitGroupStorage.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// Read on each use, so it always follows the current DataController.
        /// </summary>
        private static LimitGroupStorage LimitGroupStorage => DataController.LimitGroupStorage;

        public LimitGroup GetLimitGroup( string groupName, bool invalidateCache )
        {
            return LimitGroupStorage.GetLimitGroup( groupName );
        }

        public ModifiedLimitGroupModel GetModifiedLimitGroups( string lastAutoUpdate, string lastDeletion )
        {
            // Taken before the groups are read. Anything written during the scan is newer than the
            // time returned, so the next poll picks it up again rather than missing it.
            DateTime now = DataController.SettingsStorage.GetRepositoryDateTime();
            // A missing or unreadable time leaves DateTime.MinValue. The reply then holds every
            // group written after that and every recorded deletion.
            DateTime.TryParse( lastAutoUpdate, out DateTime changedSince );
            DateTime.TryParse( lastDeletion, out DateTime deletedSince );
            return new ModifiedLimitGroupModel
            {
                LastAutoUpdate = now,
                LastDeletion = now,
                Modified = LimitGroupStorage.GetLimitGroups().Where( g => g.LastWriteTime > changedSince ).ToList(),
                Deleted = LimitGroupStorage.GetLimitGroupsDeletedSince( deletedSince ).ToList(),
            };
        }

        public DataBatch<LimitGroupStub> FindStubsForLimit( string groupName, string transactionID )
        {
            return Batch( LimitGroupStorage.FindStubs( groupName ), transactionID );
        }

        public DataBatch<string> GetLimitGroupNames( bool invalidateCache, string transactionID )
        {
            return Batch( LimitGroupStorage.GetLimitGroups().Select( g => g.Name ), transactionID );
        }

        public DataBatch<LimitGroup> GetLimitGroupsByType( LimitGroupType type, bool invalidateCache, string transactionID )
        {
            return Batch( LimitGroupStorage.GetLimitGroups().Where( g => g.Type == type ), transactionID );
        }

        public DataBatch<string> GetLimitGroupNamesByType( LimitGroupType type, bool invalidateCache, string transactionID )
        {
            return Batch( LimitGroupStorage.GetLimitGroups().Where( g => g.Type == type ).Select( g => g.Name ), transactionID );
        }

        /// <summary>
        /// An orphaned stub is one whose holder no longer renders: it is given back.
        /// </summary>
        public bool DeleteOrphanedStub( string limitName, string holderName )
        {
            // This is the same storage call as ReturnStub.
            return LimitGroupStorage.ReturnStub( limitName, holderName );
        }

        public bool ResetLimitGroupUsageCount( string groupName )
        {
            return LimitGroupStorage.ResetLimitGroupUsageCount( groupName );
        }

        public bool ForceReturnStub( string limitName, string holderName, int decreaseLimitUse, bool inOverage )
        {
            return LimitGroupStorage.ForceReturnStub( limitName, holderName, decreaseLimitUse, inOverage );
        }

        public bool ReturnStub( string limitName, string holderName )
        {
            return LimitGroupStorage.ReturnStub( limitName, holderName );
        }

        public bool RepairLimitGroupUsage( string name, int usageOffset, int overageOffset )
        {
            return LimitGroupStorage.RepairLimitGroupUsage( name, usageOffset, overageOffset );
        }

        public DataBatch<LimitGroupStub> FindStubsForLimitGroups( string[] names, string transactionID )
        {
            // A null list gives an empty batch; a name given twice has its stubs listed twice.
            return Batch( ( names ?? new string[0] ).SelectMany( LimitGroupStorage.FindStubs ), transactionID );
        }

        public DataBatch<LimitGroup> GetLimitGroups( string[] groupNames, string fields, bool invalidateCache, string transactionID )
        {
            // A null list means every group. Names match exactly, as Contains on a string array
            // does.
            return Batch( LimitGroupStorage.GetLimitGroups().Where( g => groupNames == null || groupNames.Contains( g.Name ) ), transactionID );
        }

        public bool DeleteLimitGroups( string[] names )
        {
            return ForEach( names, LimitGroupStorage.DeleteLimitGroup );
        }

        public LimitGroupStub CheckoutStub( LimitGroup limitGroup, string holderName, int limitUse )
        {
            // Only the group's name is used, and limitGroup must not be null.
            return LimitGroupStorage.CheckoutStub( limitGroup.Name, holderName, limitUse );
        }

        public bool SaveLimitGroup( LimitGroup limitGroup )
        {
            LimitGroupStorage.SaveLimitGroup( limitGroup );
            return true;
        }

        public bool UpdateLimitGroupProperties( LimitGroup limitGroup )
        {
            return LimitGroupStorage.UpdateLimitGroupProperties( limitGroup );
        }
    }
}
