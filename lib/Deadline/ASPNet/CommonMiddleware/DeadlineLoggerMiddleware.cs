using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Deadline.Diagnostics;
using Deadline.RCS.Http;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Deadline.ASPNet.CommonMiddleware
{
    public static class CommonMiddlewareExtensions
    {
        /// <summary>
        /// Counts the requests and those that fail on the server (see MiddlewareDiagnosticsHelper).
        /// </summary>
        public static IApplicationBuilder UseDeadlineCounters( this IApplicationBuilder builder )
        {
            // Counts every request, including those that throw. The status is set to 500 before
            // the rethrow, so the finally records it as a server failure.
            return builder.Use( async ( context, next ) =>
            {
                try
                {
                    await next( context );
                }
                catch( Exception )
                {
                    context.Response.StatusCode = 500;
                    throw;
                }
                finally
                {
                    MiddlewareDiagnosticsHelper.RequestServed( context.Response.StatusCode );
                }
            } );
        }

        public static IApplicationBuilder UseDeadlineAPICallLogger( this IApplicationBuilder builder )
        {
            return builder.UseMiddleware<DeadlineLoggerMiddleware>();
        }
    }

    /// <summary>
    /// Logs each request (method, path, client, status, time) when request data logging is on: to the API
    /// call log when it is open, else to the program's log.
    /// </summary>
    public class DeadlineLoggerMiddleware
    {
        private static TraceLogWriter m_logStream;
        private readonly RequestDelegate m_next;

        public DeadlineLoggerMiddleware( RequestDelegate next )
        {
            m_next = next;
        }

        public static void InitializeLogStream( string folder, string baseName )
        {
            m_logStream = new TraceLogWriter( folder, baseName, true );
        }

        public static void DisposeLogStream()
        {
            // Exchange lets only one caller dispose the writer. Requests that start afterwards
            // fall back to the program's trace.
            Interlocked.Exchange( ref m_logStream, null )?.Dispose();
        }

        public async Task Invoke( HttpContext context )
        {
            // Captured before the request runs, so each request has one fixed destination.
            TraceLogWriter log = m_logStream;
            // Checked on every request, so switching logging on or off applies at once.
            if( !HttpServerContext.EnableRequestDataLogging )
            {
                await m_next( context );
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                await m_next( context );
            }
            finally
            {
                // Built in finally so failing requests are logged too. A missing content length
                // shows as 0 bytes.
                string line = context.Request.Method + " " + context.Request.Path + context.Request.QueryString + " from " + context.Connection.RemoteIpAddress
                    + " (" + ( context.Request.ContentLength ?? 0 ) + " bytes): " + context.Response.StatusCode + " (" + ( context.Response.ContentLength ?? 0 ) + " bytes) in " + watch.ElapsedMilliseconds + " ms";
                if( log == null )
                {
                    Trace2.WriteLine( line );
                }
                else
                {
                    // Requests run concurrently; the lock keeps their lines from interleaving in
                    // the shared writer.
                    lock( log )
                    {
                        log.WriteLine( line );
                    }
                }
            }
        }
    }

    /// <summary>
    /// When on, logs the API's caches every IntervalMinutes.
    /// </summary>
    public static class APICacheLogger
    {
        private static Timer m_timer;

        public static int IntervalMinutes => 10;

        public static bool EnableAPICacheLogging
        {
            get => m_timer != null;
            set
            {
                // Setting true starts a timer that logs at once and then every 10 minutes. Setting
                // false, or true again, disposes the previous timer.
                Interlocked.Exchange( ref m_timer, value ? new Timer( delegate { Log(); }, null, TimeSpan.Zero, TimeSpan.FromMinutes( IntervalMinutes ) ) : null )?.Dispose();
            }
        }

        private static void Log()
        {
            // Shows 0 in programs without an RCSManager, or before its session server exists.
            Trace2.WriteLine( "API caches: " + ( ( Applications.DeadlineApplicationManager.GetBaseInstance() as RCS.RCSManager )?.SessionServer?.Count ?? 0 ) + " update sessions." );
        }
    }
}
