using System;

using FranticX.Diagnostics.Tracing;
using FranticX.Utils;

namespace FranticX.Diagnostics
{
    /// <summary>
    /// The process-wide trace: each line goes to the console (when the routing says so), to the log writer and
    /// to whoever listens.
    /// </summary>
    public static class Trace2
    {
        private static readonly object m_lock = new object();

        public static TraceRouting DefaultRouting { get; set; } = TraceRouting.Always;

        /// <summary>
        /// The log that every line is also written to; null when the program keeps no log.
        /// </summary>
        public static TraceLogWriter LogWriter { get; set; }

        /// <summary>
        /// Raised for every line written.
        /// </summary>
        public static event Action<string> LineWritten;

        public static void WriteLine( string message )
        {
            lock( m_lock )
            {
                if( DefaultRouting == TraceRouting.Always )
                {
                    Console.WriteLine( message );
                }
                LogWriter?.WriteLine( message );
                LineWritten?.Invoke( message );
            }
        }

        /// <summary>
        /// Writes the message, a warning or an error marked as such.
        /// </summary>
        public static void LogMessage( string message, TraceLogLevel level )
        {
            WriteLine( level == TraceLogLevel.Info ? message : level.ToString().ToUpperInvariant() + ": " + message );
        }

        public static void WriteException( Exception e )
        {
            WriteLine( ExceptionUtils.ToString( e, true, true ) );
        }

        public static void Flush()
        {
            lock( m_lock )
            {
                LogWriter?.Flush();
            }
        }
    }
}
