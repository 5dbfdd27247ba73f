using System;
using System.Linq;

using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// When each deleted document of one kind was deleted, for the callers that ask what changed since a time.
    /// </summary>
    public class DeletionRecords
    {
        private readonly MongoGenericStorage<DeletionRecord> m_records;

        public DeletionRecords( MongoDatabase database, string collectionName )
        {
            m_records = new MongoGenericStorage<DeletionRecord>( database, collectionName );
        }

        public void Add( string id )
        {
            m_records.Save( id, new DeletionRecord { ID = id, DeletedTime = DateTime.Now } );
        }

        /// <summary>
        /// The ids deleted after that time.
        /// </summary>
        public string[] Since( DateTime time )
        {
            return m_records.GetAll().Where( r => r.DeletedTime > time ).Select( r => r.ID ).ToArray();
        }
    }

    public class DeletionRecord
    {
        public string ID { get; set; }
        public DateTime DeletedTime { get; set; }
    }
}
