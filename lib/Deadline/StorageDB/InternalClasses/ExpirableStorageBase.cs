using System;
using System.Collections.Generic;

namespace Deadline.StorageDB.InternalClasses
{
    /// <summary>
    /// A cache whose entries expire; every one made is expired by the CacheExpiryThread.
    /// </summary>
    public abstract class ExpirableStorageBase
    {
        private static readonly List<ExpirableStorageBase> m_storages = new List<ExpirableStorageBase>();

        public static TimeSpan DefatulExpirySpan { get; } = TimeSpan.FromMinutes( 10 );

        protected ExpirableStorageBase()
        {
            lock( m_storages )
            {
                m_storages.Add( this );
            }
        }

        /// <summary>
        /// Drops the entries older than the age.
        /// </summary>
        protected abstract void Expire( TimeSpan olderThan );

        public static void ExpireAll( TimeSpan olderThan )
        {
            lock( m_storages )
            {
                m_storages.ForEach( s => s.Expire( olderThan ) );
            }
        }
    }
}
