using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Reports;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The histories of the repository's parts, one document each, by the id that their storage gives; a kind of
    /// record may keep its histories in a collection of its own.
    /// </summary>
    public class HistoryStorage
    {
        private static readonly object s_lock = new object();

        private readonly MongoGenericStorage<HistoryCollection> m_histories;

        public HistoryStorage( MongoDatabase database, string collectionName = "History" )
        {
            m_histories = new MongoGenericStorage<HistoryCollection>( database, collectionName );
        }

        /// <summary>
        /// The history with that id; an empty one when nothing was added.
        /// </summary>
        public HistoryCollection GetHistory( string id )
        {
            return m_histories.Get( id ) ?? new HistoryCollection { ID = id };
        }

        /// <summary>
        /// Adds the entries to the history, then keeps only its newest maxEntries entries when maxEntries is positive.
        /// </summary>
        public void AddHistoryEntries( string id, IEnumerable<HistoryEntry> entries, int maxEntries )
        {
            lock( s_lock )
            {
                HistoryCollection history = GetHistory( id );
                history.Entries.AddRange( entries );
                if( maxEntries > 0 && history.Entries.Count > maxEntries )
                {
                    history.Entries.RemoveRange( 0, history.Entries.Count - maxEntries );
                }
                m_histories.Save( id, history );
            }
        }

        public void Delete( string id )
        {
            m_histories.Delete( id );
        }

        /// <summary>
        /// Removes the entries older than the time from every history; returns how many.
        /// </summary>
        public long PurgeHistoryEntries( DateTime before )
        {
            long removed = 0;
            lock( s_lock )
            {
                foreach( HistoryCollection history in m_histories.GetAll() )
                {
                    int count = history.Entries.RemoveAll( e => e.Time < before );
                    if( count > 0 )
                    {
                        m_histories.Save( history.ID, history );
                        removed += count;
                    }
                }
            }
            return removed;
        }
    }
}
