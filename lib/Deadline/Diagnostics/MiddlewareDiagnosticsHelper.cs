using System.Threading;

namespace Deadline.Diagnostics
{
    /// <summary>
    /// The HTTP server's counters: requests served, those that failed on the server, replies being written.
    /// </summary>
    public static class MiddlewareDiagnosticsHelper
    {
        private static long m_requests;
        private static long m_serverErrors;
        private static long m_callsCurrent;

        /// <summary>
        /// Interlocked.Read returns whole 64-bit values on 32-bit processes too.
        /// </summary>
        public static long Requests => Interlocked.Read( ref m_requests );

        public static long ServerErrors => Interlocked.Read( ref m_serverErrors );

        public static long CallsCurrent => Interlocked.Read( ref m_callsCurrent );

        public static void RequestServed( int statusCode )
        {
            Interlocked.Increment( ref m_requests );
            // Only 5xx codes count as server errors; 4xx codes count only as requests.
            if( statusCode >= 500 )
            {
                Interlocked.Increment( ref m_serverErrors );
            }
        }

        /// <summary>
        /// Each increment needs exactly one matching decrement, or calls-current drifts.
        /// </summary>
        public static void DeadlineCountersCallsCurrentIncrement() => Interlocked.Increment( ref m_callsCurrent );

        public static void DeadlineCountersCallsCurrentDecrement() => Interlocked.Decrement( ref m_callsCurrent );
    }
}
