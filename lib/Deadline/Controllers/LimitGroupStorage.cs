using System;
using System.Linq;

using Deadline.LimitGroups;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The limit groups that cap how many workers render a job at once, with the stubs that their holders took.
    /// A group's use and stubs change in one find-and-modify step, so that no other program comes between.
    /// </summary>
    public class LimitGroupStorage
    {
        private readonly MongoGenericStorage<LimitGroup> m_groups;
        private readonly DeletionRecords m_deletions;

        public LimitGroupStorage( MongoDatabase database )
        {
            m_groups = new MongoGenericStorage<LimitGroup>( database, "LimitGroups" );
            m_deletions = new DeletionRecords( database, "DeletedLimitGroups" );
        }

        /// <summary>
        /// Nothing follows these documents' changes, so there is nothing to start.
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
        }

        public void FlushCache()
        {
        }

        /// <summary>
        /// The limit group with that name, or null.
        /// </summary>
        public LimitGroup GetLimitGroup( string name, bool invalidateCache = true )
        {
            return m_groups.Get( name );
        }

        public LimitGroup[] GetLimitGroups()
        {
            return m_groups.GetAll().ToArray();
        }

        public string[] GetLimitGroupsDeletedSince( DateTime time )
        {
            return m_deletions.Since( time );
        }

        public void SaveLimitGroup( LimitGroup group )
        {
            group.LastWriteTime = DateTime.Now;
            m_groups.Save( group.Name, group );
        }

        /// <summary>
        /// Gives the stored group the limit and type of this one; its use stays. False when there is no such group.
        /// </summary>
        public bool UpdateLimitGroupProperties( LimitGroup group )
        {
            return Change( group.Name, g =>
            {
                g.Limit = group.Limit;
                g.Type = group.Type;
            } );
        }

        public void DeleteLimitGroup( string name )
        {
            m_groups.Delete( name );
            m_deletions.Add( name );
        }

        /// <summary>
        /// The stubs taken of that group.
        /// </summary>
        public LimitGroupStub[] FindStubs( string name )
        {
            return GetLimitGroup( name )?.Stubs.ToArray() ?? new LimitGroupStub[0];
        }

        /// <summary>
        /// Takes a stub of limitUse (at least 1) of the group for the holder, when that much of its limit is left.
        /// Returns the holder's stub (the one it already had, if any), or null when the group is full or does not exist.
        /// </summary>
        public LimitGroupStub CheckoutStub( string name, string holderName, int limitUse )
        {
            limitUse = Math.Max( 1, limitUse );
            LimitGroupStub stub = null;
            Change( name, g =>
            {
                stub = g.Stubs.Find( s => s.HolderName == holderName );
                if( stub == null && g.InUse + limitUse <= g.Limit )
                {
                    stub = new LimitGroupStub { LimitGroupName = name, HolderName = holderName, LimitUse = limitUse, CheckoutTime = DateTime.Now };
                    g.Stubs.Add( stub );
                    g.InUse += limitUse;
                }
            } );
            return stub;
        }

        /// <summary>
        /// Gives back the holder's stub of the group, freeing the limit it took. False when it had none.
        /// </summary>
        public bool ReturnStub( string name, string holderName )
        {
            bool returned = false;
            Change( name, g =>
            {
                LimitGroupStub stub = g.Stubs.Find( s => s.HolderName == holderName );
                returned = stub != null;
                if( returned )
                {
                    Return( g, holderName, stub.LimitUse, stub.InOverage );
                }
            } );
            return returned;
        }

        /// <summary>
        /// Deletes the holder's stub of the group, if any, and takes decreaseLimitUse off the group's use (off its
        /// overage when inOverage). False when there is no such group.
        /// </summary>
        public bool ForceReturnStub( string name, string holderName, int decreaseLimitUse, bool inOverage )
        {
            return Change( name, g => Return( g, holderName, decreaseLimitUse, inOverage ) );
        }

        /// <summary>
        /// Adds the offsets to the group's use and overage, which stay at zero or more. False when there is no such group.
        /// </summary>
        public bool RepairLimitGroupUsage( string name, int usageOffset, int overageOffset )
        {
            return Change( name, g =>
            {
                g.InUse = Math.Max( 0, g.InUse + usageOffset );
                g.Overage = Math.Max( 0, g.Overage + overageOffset );
            } );
        }

        /// <summary>
        /// Deletes every stub of the group and sets its use and overage to zero. False when there is no such group.
        /// </summary>
        public bool ResetLimitGroupUsageCount( string name )
        {
            return Change( name, g =>
            {
                g.Stubs.Clear();
                g.InUse = g.Overage = 0;
            } );
        }

        private static void Return( LimitGroup group, string holderName, int limitUse, bool inOverage )
        {
            group.Stubs.RemoveAll( s => s.HolderName == holderName );
            group.InUse = Math.Max( 0, group.InUse - ( inOverage ? 0 : limitUse ) );
            group.Overage = Math.Max( 0, group.Overage - ( inOverage ? limitUse : 0 ) );
        }

        /// <summary>
        /// Changes the stored group in one step; false when there is no such group.
        /// </summary>
        private bool Change( string name, Action<LimitGroup> change )
        {
            return m_groups.FindAndModify( g => g.Name == name, g => g.Name, g =>
            {
                change( g );
                g.LastWriteTime = DateTime.Now;
            } ) != null;
        }
    }
}
