using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.ProxyServer.API.ServiceModels;
using MongoServer;

namespace Deadline.StorageDB.MongoDB
{
    /// <summary>
    /// A document that a TrackedStorage keeps: its id, and when it was last saved.
    /// </summary>
    public interface IStoredDocument
    {
        string ID { get; }

        DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// The id of a deleted document, and when it was deleted.
    /// </summary>
    public class DeletedDocument
    {
        public string ID { get; set; }

        public DateTime DeletedTime { get; set; }
    }

    /// <summary>
    /// Documents of one collection by id that remember when each was saved, and which were deleted when, so that
    /// a caller can ask what changed since it last looked.
    /// </summary>
    public class TrackedStorage<T> where T : class, IStoredDocument
    {
        private readonly MongoGenericStorage<T> m_documents;
        private readonly MongoGenericStorage<DeletedDocument> m_deleted;

        public TrackedStorage( MongoDatabase database, string collectionName )
        {
            m_documents = new MongoGenericStorage<T>( database, collectionName );
            m_deleted = new MongoGenericStorage<DeletedDocument>( database, collectionName + "Deleted" );
        }

        /// <summary>
        /// The document with that id, or null.
        /// </summary>
        public T Get( string id )
        {
            return id == null ? null : m_documents.Get( id );
        }

        /// <summary>
        /// The documents with those ids that exist, in that order; every document when no ids are given.
        /// </summary>
        public T[] Get( IEnumerable<string> ids )
        {
            return ids == null ? GetAll() : ids.Select( Get ).Where( d => d != null ).ToArray();
        }

        public T[] GetAll()
        {
            return m_documents.GetAll().ToArray();
        }

        public void Save( IEnumerable<T> documents )
        {
            foreach( T document in documents )
            {
                document.LastWriteTime = DateTime.Now;
                m_documents.Save( document.ID, document );
                m_deleted.Delete( document.ID );
            }
        }

        /// <summary>
        /// Deletes the documents with those ids; true when there was one to delete.
        /// </summary>
        public bool Delete( IEnumerable<string> ids )
        {
            bool deleted = false;
            foreach( string id in ids ?? new string[0] )
            {
                if( m_documents.Delete( id ) )
                {
                    m_deleted.Save( id, new DeletedDocument { ID = id, DeletedTime = DateTime.Now } );
                    deleted = true;
                }
            }
            return deleted;
        }

        public T[] GetModifiedSince( DateTime time )
        {
            return GetAll().Where( d => d.LastWriteTime > time ).ToArray();
        }

        public string[] GetDeletedSince( DateTime time )
        {
            return m_deleted.GetAll().Where( d => d.DeletedTime > time ).Select( d => d.ID ).ToArray();
        }

        /// <summary>
        /// The documents saved since lastAutoUpdate and the ids of those deleted since lastDeletion.
        /// </summary>
        public TModel GetModified<TModel>( DateTime lastAutoUpdate, DateTime lastDeletion ) where TModel : ModifiedModel<T>, new()
        {
            DateTime now = DateTime.Now;
            return new TModel
            {
                LastAutoUpdate = now,
                LastDeletion = now,
                Modified = GetModifiedSince( lastAutoUpdate ).ToList(),
                Deleted = GetDeletedSince( lastDeletion ).ToList(),
            };
        }
    }
}
