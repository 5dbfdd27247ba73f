using System;
using System.Threading;

using Deadline.StorageDB.InternalClasses;

namespace Deadline.ProxyServer.API.Commands
{
    /// <summary>
    /// Every interval, drops what the expirable caches hold longer than the expiry.
    /// </summary>
    public class CacheExpiryThread : IDisposable
    {
        private readonly Timer m_timer;

        public CacheExpiryThread( TimeSpan interval, TimeSpan expiry )
        {
            m_timer = new Timer( delegate { ExpirableStorageBase.ExpireAll( expiry ); }, null, interval, interval );
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
