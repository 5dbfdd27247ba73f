using Deadline.Reports;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The histories of one kind of record (workers, jobs, ...), one collection of entries per record.
    /// </summary>
    public class HistoryStorage
    {
        private readonly MongoGenericStorage<HistoryCollection> m_histories;

        public HistoryStorage( MongoDatabase database, string collectionName )
        {
            m_histories = new MongoGenericStorage<HistoryCollection>( database, collectionName );
        }

        /// <summary>
        /// The record's history; empty when it has none.
        /// </summary>
        public HistoryCollection Get( string id )
        {
            return m_histories.Get( id ) ?? new HistoryCollection { ID = id };
        }

        /// <summary>
        /// Appends entries to the record's history, keeping its newest maxEntries (see HistoryCollection.AddEntries).
        /// </summary>
        public void Add( string id, HistoryEntry[] entries, int maxEntries )
        {
            HistoryCollection history = Get( id );
            history.AddEntries( entries, maxEntries );
            m_histories.Save( id, history );
        }

        public void Delete( string id )
        {
            m_histories.Delete( id );
        }
    }
}
