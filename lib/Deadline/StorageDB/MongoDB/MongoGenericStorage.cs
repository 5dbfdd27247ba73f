using System;
using System.Collections.Generic;
using System.Linq;

using MongoServer;
using Newtonsoft.Json;

namespace Deadline.StorageDB.MongoDB
{
    /// <summary>
    /// Documents of one type in one collection of the repository's database, saved as JSON by id.
    /// </summary>
    public class MongoGenericStorage<T> where T : class
    {
        private readonly MongoCollection m_collection;

        /// <summary>
        /// The collection is named after the document type unless a name is given.
        /// </summary>
        public MongoGenericStorage( MongoDatabase database, string collectionName )
        {
            m_collection = database.GetCollection( collectionName ?? typeof( T ).Name );
        }

        public void Save( string id, T document )
        {
            m_collection.Save( id, JsonConvert.SerializeObject( document ) );
        }

        /// <summary>
        /// The document with that id, or null.
        /// </summary>
        public T Get( string id )
        {
            string json = m_collection.Find( id );
            return json == null ? null : JsonConvert.DeserializeObject<T>( json );
        }

        public List<T> GetAll()
        {
            List<T> documents = new List<T>();
            foreach( string json in m_collection.FindAll().Values )
            {
                documents.Add( JsonConvert.DeserializeObject<T>( json ) );
            }
            return documents;
        }

        /// <summary>
        /// Takes the first document that match accepts, in the order of orderBy, and saves it as modify leaves it, in
        /// one step that no other program comes between (MongoCollection.FindAndModify). The modified document, or null.
        /// </summary>
        public T FindAndModify<TKey>( Func<T, bool> match, Func<T, TKey> orderBy, Action<T> modify )
        {
            T found = null;
            m_collection.FindAndModify( documents =>
            {
                var first = documents.Select( d => (d.Key, Document: JsonConvert.DeserializeObject<T>( d.Value )) )
                    .Where( d => match( d.Document ) ).OrderBy( d => orderBy( d.Document ) ).FirstOrDefault();
                found = first.Document;
                return first.Key;
            }, json =>
            {
                modify( found );
                return JsonConvert.SerializeObject( found );
            } );
            return found;
        }

        public bool Delete( string id )
        {
            return m_collection.Delete( id );
        }
    }
}
