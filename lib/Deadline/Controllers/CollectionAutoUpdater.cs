using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using FranticX.Diagnostics;
using FranticX.Utils;
using MongoServer;
using Newtonsoft.Json;

namespace Deadline.Controllers
{
    /// <summary>
    /// Receives what changed in a collection: the documents that are new or changed, and the ids of the deleted ones.
    /// </summary>
    public delegate void AutoUpdateEventHandler<T>( T[] newOrModified, string[] deleted );

    /// <summary>
    /// Polls one collection of the database and tells its subscribers what is new, changed or deleted since the
    /// poll before. A new subscriber first gets every current document. Storages keep one per collection that
    /// their callers follow.
    /// </summary>
    public class CollectionAutoUpdater<T> where T : class
    {
        /// <summary>
        /// How often a storage started with the update timeout polls.
        /// </summary>
        public static TimeSpan UpdateTimeout { get; set; } = TimeSpan.FromSeconds( 1 );

        private readonly object m_lock = new object();
        private readonly MongoCollection m_collection;
        private AutoUpdateEventHandler<T> m_subscribers;
        private Dictionary<string, string> m_texts;
        private Dictionary<string, T> m_documents = new Dictionary<string, T>();
        private Timer m_timer;
        private bool m_started;

        public CollectionAutoUpdater( MongoDatabase database, string collectionName )
        {
            m_collection = database.GetCollection( collectionName );
        }

        public event AutoUpdateEventHandler<T> Updated
        {
            add
            {
                lock( m_lock )
                {
                    m_subscribers += value;
                    if( m_texts != null && m_documents.Count > 0 )
                    {
                        value( m_documents.Values.ToArray(), new string[0] );
                    }
                }
            }
            remove
            {
                lock( m_lock )
                {
                    m_subscribers -= value;
                }
            }
        }

        /// <summary>
        /// Polls now; then, with the update timeout, every UpdateTimeout, else whenever Flush is called.
        /// </summary>
        public void Start( bool useUpdateTimeout )
        {
            lock( m_lock )
            {
                if( m_started )
                {
                    return;
                }
                m_started = true;
            }
            Poll();
            if( useUpdateTimeout )
            {
                m_timer = new Timer( delegate { PollAndLog(); }, null, UpdateTimeout, UpdateTimeout );
            }
        }

        /// <summary>
        /// Brings the subscribers up to date now, once started.
        /// </summary>
        public void Flush()
        {
            if( m_started )
            {
                PollAndLog();
            }
        }

        /// <summary>
        /// Compares the collection with what the poll before saw (as JSON text by id) and tells the subscribers.
        /// </summary>
        public void Poll()
        {
            lock( m_lock )
            {
                Dictionary<string, string> texts = m_collection.FindAll();
                List<T> changed = new List<T>();
                foreach( KeyValuePair<string, string> pair in texts )
                {
                    if( m_texts == null || !m_texts.TryGetValue( pair.Key, out string before ) || before != pair.Value )
                    {
                        T document = JsonConvert.DeserializeObject<T>( pair.Value );
                        m_documents[pair.Key] = document;
                        changed.Add( document );
                    }
                }
                string[] deleted = m_documents.Keys.Where( id => !texts.ContainsKey( id ) ).ToArray();
                foreach( string id in deleted )
                {
                    m_documents.Remove( id );
                }
                m_texts = texts;
                if( changed.Count > 0 || deleted.Length > 0 )
                {
                    m_subscribers?.Invoke( changed.ToArray(), deleted );
                }
            }
        }

        private void PollAndLog()
        {
            try
            {
                Poll();
            }
            catch( Exception e )
            {
                Trace2.WriteLine( "Could not poll the " + typeof( T ).Name + " documents: " + ExceptionUtils.ToString( e ) );
            }
        }
    }
}
