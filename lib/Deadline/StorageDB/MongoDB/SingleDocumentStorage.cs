using MongoServer;

namespace Deadline.StorageDB.MongoDB
{
    /// <summary>
    /// Single documents in one collection, by the name of their type or a name of their own: a part's settings,
    /// options and the like.
    /// </summary>
    public class SingleDocumentStorage
    {
        private readonly MongoDatabase m_database;
        private readonly string m_collectionName;

        public SingleDocumentStorage( MongoDatabase database, string collectionName )
        {
            m_database = database;
            m_collectionName = collectionName;
        }

        /// <summary>
        /// The document of that type, or null when none is stored.
        /// </summary>
        public T Get<T>( string id = null ) where T : class
        {
            return new MongoGenericStorage<T>( m_database, m_collectionName ).Get( id ?? typeof( T ).Name );
        }

        public void Save<T>( T document, string id = null ) where T : class
        {
            new MongoGenericStorage<T>( m_database, m_collectionName ).Save( id ?? typeof( T ).Name, document );
        }
    }
}
