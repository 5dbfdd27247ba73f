using System;
using System.Linq;

using Deadline.LimitGroups;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The limit groups that cap how many workers render a job at once, and the stubs that their holders took.
    /// A group's use changes with its stubs under one lock of the process.
    /// </summary>
    public class LimitGroupStorage
    {
        private static readonly object s_lock = new object();

        private readonly MongoGenericStorage<LimitGroup> m_groups;
        private readonly MongoGenericStorage<LimitGroupStub> m_stubs;
        private readonly DeletionRecords m_deletions;

        public LimitGroupStorage( MongoDatabase database )
        {
            m_groups = new MongoGenericStorage<LimitGroup>( database, "LimitGroups" );
            m_stubs = new MongoGenericStorage<LimitGroupStub>( database, "LimitGroupStubs" );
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
            lock( s_lock )
            {
                group.LastWriteTime = DateTime.Now;
                m_groups.Save( group.Name, group );
            }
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

        /// <summary>
        /// Deletes the group with its stubs.
        /// </summary>
        public void DeleteLimitGroup( string name )
        {
            lock( s_lock )
            {
                m_groups.Delete( name );
                foreach( LimitGroupStub stub in FindStubs( name ) )
                {
                    m_stubs.Delete( StubID( name, stub.HolderName ) );
                }
                m_deletions.Add( name );
            }
        }

        /// <summary>
        /// The stubs taken of that group.
        /// </summary>
        public LimitGroupStub[] FindStubs( string name )
        {
            return m_stubs.GetAll().Where( s => s.LimitGroupName == name ).ToArray();
        }

        /// <summary>
        /// Takes a stub of limitUse of the group for the holder, when that much of its limit is left; returns the
        /// holder's stub (the one it already has, if any), or null when the group is full or does not exist. A stub
        /// takes at least 1.
        /// </summary>
        public LimitGroupStub CheckoutStub( string name, string holderName, int limitUse )
        {
            lock( s_lock )
            {
                limitUse = Math.Max( 1, limitUse );
                LimitGroupStub stub = m_stubs.Get( StubID( name, holderName ) );
                LimitGroup group = m_groups.Get( name );
                if( stub != null || group == null || group.InUse + limitUse > group.Limit )
                {
                    return group == null ? null : stub;
                }
                stub = new LimitGroupStub { LimitGroupName = name, HolderName = holderName, LimitUse = limitUse, CheckoutTime = DateTime.Now };
                m_stubs.Save( StubID( name, holderName ), stub );
                group.InUse += limitUse;
                SaveLimitGroup( group );
                return stub;
            }
        }

        /// <summary>
        /// Gives back the holder's stub of the group, freeing the limit it took. False when it had none.
        /// </summary>
        public bool ReturnStub( string name, string holderName )
        {
            lock( s_lock )
            {
                LimitGroupStub stub = m_stubs.Get( StubID( name, holderName ) );
                if( stub != null )
                {
                    ForceReturnStub( name, holderName, stub.LimitUse, stub.InOverage );
                }
                return stub != null;
            }
        }

        /// <summary>
        /// Deletes the holder's stub of the group, if any, and takes decreaseLimitUse off the group's use (off its
        /// overage when inOverage). False when there is no such group.
        /// </summary>
        public bool ForceReturnStub( string name, string holderName, int decreaseLimitUse, bool inOverage )
        {
            lock( s_lock )
            {
                m_stubs.Delete( StubID( name, holderName ) );
                return RepairLimitGroupUsage( name, inOverage ? 0 : -decreaseLimitUse, inOverage ? -decreaseLimitUse : 0 );
            }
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
            lock( s_lock )
            {
                foreach( LimitGroupStub stub in FindStubs( name ) )
                {
                    m_stubs.Delete( StubID( name, stub.HolderName ) );
                }
                return Change( name, g => g.InUse = g.Overage = 0 );
            }
        }

        private bool Change( string name, Action<LimitGroup> change )
        {
            lock( s_lock )
            {
                LimitGroup group = m_groups.Get( name );
                if( group != null )
                {
                    change( group );
                    SaveLimitGroup( group );
                }
                return group != null;
            }
        }

        private static string StubID( string name, string holderName )
        {
            return name + "\n" + holderName;
        }
    }
}
