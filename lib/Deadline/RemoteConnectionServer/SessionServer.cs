using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Deadline.RemoteConnectionServer
{
    /// <summary>
    /// The clients' sessions by id; a session unused for the timeout is dropped (and disposed) by a sweep
    /// every sweep interval.
    /// </summary>
    public class SessionServer : IDisposable
    {
        private readonly Dictionary<string, (object Session, DateTime LastUse)> m_sessions = new Dictionary<string, (object, DateTime)>();
        private readonly TimeSpan m_timeout;
        private readonly Timer m_timer;

        public SessionServer( TimeSpan sessionTimeout, TimeSpan sweepInterval )
        {
            m_timeout = sessionTimeout;
            // The first sweep runs one interval after construction. Sweeps run on a timer thread,
            // so every access takes the lock on m_sessions.
            m_timer = new Timer( delegate { Sweep(); }, null, sweepInterval, sweepInterval );
        }

        public int Count
        {
            get
            {
                lock( m_sessions )
                {
                    return m_sessions.Count;
                }
            }
        }

        /// <summary>
        /// The session with that id, or a new one under a new id when there is none.
        /// </summary>
        public T GetOrCreate<T>( ref string id, Func<T> create ) where T : class
        {
            lock( m_sessions )
            {
                // A new session starts when the id is empty, unknown, or held by a session of
                // another type. The caller's id is then replaced and must be the one sent back.
                // The old session stays until swept.
                if( string.IsNullOrEmpty( id ) || !m_sessions.TryGetValue( id, out var entry ) || !( entry.Session is T ) )
                {
                    id = Guid.NewGuid().ToString( "N" );
                    // After a failed lookup, entry is a default tuple, so only this local copy
                    // gets the new session.
                    entry.Session = create();
                }
                // Every call refreshes LastUse, so the timeout counts from the last use, not from
                // creation.
                m_sessions[id] = (entry.Session, DateTime.Now);
                return (T)entry.Session;
            }
        }

        private void Sweep()
        {
            lock( m_sessions )
            {
                // The ids are copied with ToList first, because the dictionary cannot change while
                // it is enumerated. Disposal runs under the lock, so GetOrCreate waits for it.
                foreach( string id in m_sessions.Where( s => DateTime.Now - s.Value.LastUse > m_timeout ).Select( s => s.Key ).ToList() )
                {
                    ( m_sessions[id].Session as IDisposable )?.Dispose();
                    m_sessions.Remove( id );
                }
            }
        }

        public void Dispose()
        {
            // The timer stops first so that no new sweep starts. A sweep already holding the lock
            // finishes before the clear below.
            m_timer.Dispose();
            lock( m_sessions )
            {
                foreach( var entry in m_sessions.Values )
                {
                    ( entry.Session as IDisposable )?.Dispose();
                }
                m_sessions.Clear();
            }
        }
    }
}
