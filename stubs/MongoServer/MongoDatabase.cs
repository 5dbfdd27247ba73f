// Stand-in for the MongoDB database server, which can't be had here: the repository's documents are
// kept in one LiteDB file, opened in shared mode so that several programs use it at once. Each
// document is stored as its JSON text under its id; callers filter in their own code.
using System;
using System.Collections.Generic;

using LiteDB;

namespace MongoServer
{
    /// <summary>
    /// One database: a file of named collections.
    /// </summary>
    public class MongoDatabase : IDisposable
    {
        private readonly LiteDatabase m_database;

        public MongoDatabase( string fileName )
        {
            m_database = new LiteDatabase( new ConnectionString { Filename = fileName, Connection = ConnectionType.Shared } );
            ConnectionString = "Filename=" + fileName + ";Connection=shared";
        }

        public string ConnectionString { get; }

        public MongoCollection GetCollection( string name )
        {
            return new MongoCollection( m_database, m_database.GetCollection( name ) );
        }

        public IEnumerable<string> GetCollectionNames()
        {
            return m_database.GetCollectionNames();
        }

        public void Dispose()
        {
            m_database.Dispose();
        }
    }

    /// <summary>
    /// A collection of JSON documents by id.
    /// </summary>
    public class MongoCollection
    {
        private const string TextField = "json";

        private readonly LiteDatabase m_database;
        private readonly ILiteCollection<BsonDocument> m_collection;

        internal MongoCollection( LiteDatabase database, ILiteCollection<BsonDocument> collection )
        {
            m_database = database;
            m_collection = collection;
        }

        /// <summary>
        /// Inserts the document, or replaces the one with the same id.
        /// </summary>
        public void Save( string id, string json )
        {
            m_collection.Upsert( new BsonDocument { ["_id"] = id, [TextField] = json } );
        }

        /// <summary>
        /// The document's text, or null when there is none with that id.
        /// </summary>
        public string Find( string id )
        {
            return m_collection.FindById( id )?[TextField].AsString;
        }

        /// <summary>
        /// Every document's text, by id.
        /// </summary>
        public Dictionary<string, string> FindAll()
        {
            Dictionary<string, string> documents = new Dictionary<string, string>();
            foreach( BsonDocument document in m_collection.FindAll() )
            {
                documents[document["_id"].AsString] = document[TextField].AsString;
            }
            return documents;
        }

        /// <summary>
        /// Find-and-modify: pick chooses one document's id among all of them (null for none), and what modify makes of
        /// its text replaces it, in one step. The transaction holds the file's lock throughout, so no other program or
        /// thread reads or writes in between. The new text, or null when none was chosen.
        /// </summary>
        public string FindAndModify( Func<Dictionary<string, string>, string> pick, Func<string, string> modify )
        {
            m_database.BeginTrans();
            try
            {
                Dictionary<string, string> documents = FindAll();
                string id = pick( documents );
                string json = id == null ? null : modify( documents[id] );
                if( json != null )
                {
                    Save( id, json );
                }
                m_database.Commit();
                return json;
            }
            catch
            {
                m_database.Rollback();
                throw;
            }
        }

        public bool Delete( string id )
        {
            return m_collection.Delete( id );
        }
    }
}
