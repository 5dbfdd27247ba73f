using System.Diagnostics.Tracing;

namespace Deadline.Diagnostics
{
    /// <summary>
    /// Publishes the server's counters as EventCounters (dotnet-counters monitor -n deadlinercs --counters Deadline).
    /// </summary>
    [EventSource( Name = "Deadline" )]
    public sealed class DeadlineEventSource : EventSource
    {
        /// <summary>
        /// Kept in a field for the source's lifetime. Each counter polls its helper value when a
        /// listener asks.
        /// </summary>
        private readonly PollingCounter[] m_counters;

        public DeadlineEventSource()
        {
            m_counters = new[]
            {
                new PollingCounter( "requests", this, () => MiddlewareDiagnosticsHelper.Requests ),
                new PollingCounter( "server-errors", this, () => MiddlewareDiagnosticsHelper.ServerErrors ),
                new PollingCounter( "calls-current", this, () => MiddlewareDiagnosticsHelper.CallsCurrent ),
            };
        }
    }
}
