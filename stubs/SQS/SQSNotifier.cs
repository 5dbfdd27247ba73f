// Stand-in for the cloud message queue (AWS SQS) that the farm's notifications go to: that service can't be
// had here, so each batch is only written to the log, as it would be sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using FranticX.Diagnostics;

namespace Deadline.Notifications
{
    /// <summary>
    /// Sends the queued notifications every interval, in batches of at most the batch size.
    /// </summary>
    public class SQSNotifier : IDisposable
    {
        private readonly ConcurrentQueue<string> m_queue = new ConcurrentQueue<string>();
        private readonly int m_batchSize;
        private readonly Timer m_timer;

        public SQSNotifier( TimeSpan interval, int batchSize, int sendTimeoutMs )
        {
            m_batchSize = batchSize;
            m_timer = new Timer( delegate { Send(); }, null, interval, interval );
        }

        public void Enqueue( string message )
        {
            m_queue.Enqueue( message );
        }

        private void Send()
        {
            List<string> batch = new List<string>();
            while( batch.Count < m_batchSize && m_queue.TryDequeue( out string message ) )
            {
                batch.Add( message );
            }
            if( batch.Count > 0 )
            {
                Trace2.WriteLine( "SQS (stand-in): would send " + batch.Count + " notifications: " + string.Join( "; ", batch ) );
            }
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
