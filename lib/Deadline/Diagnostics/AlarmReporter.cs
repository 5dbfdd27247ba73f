using FranticX.Diagnostics;

namespace Deadline.Diagnostics
{
    /// <summary>
    /// Logs the server's counters once a minute: an alarm when requests failed on the server in that minute,
    /// every counter when asked.
    /// </summary>
    public class AlarmReporter
    {
        private long m_requests;
        private long m_serverErrors;

        public void LogAndMinuteSnapShot( bool logAllCounters )
        {
            long requests = MiddlewareDiagnosticsHelper.Requests;
            long serverErrors = MiddlewareDiagnosticsHelper.ServerErrors;
            if( serverErrors > m_serverErrors )
            {
                Trace2.LogMessage( ( serverErrors - m_serverErrors ) + " of the last minute's " + ( requests - m_requests ) + " requests failed on the server.", TraceLogLevel.Warning );
            }
            if( logAllCounters )
            {
                Trace2.WriteLine( "Counters: " + requests + " requests (" + ( requests - m_requests ) + " in the last minute), " + serverErrors + " server errors, " + MiddlewareDiagnosticsHelper.CallsCurrent + " replies being written." );
            }
            m_requests = requests;
            m_serverErrors = serverErrors;
        }
    }
}
