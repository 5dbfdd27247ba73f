using System;
using System.IO;

using FranticX.Diagnostics.Tracing;
using FranticX.Utils;

namespace FranticX.Diagnostics
{
    /// <summary>
    /// The process-wide trace: each line goes to the console (when the routing says so) and to the log writer.
    /// </summary>
    public static class Trace2
    {
        private static readonly object m_lock = new object();

        public static TraceRouting DefaultRouting { get; set; } = TraceRouting.Always;

        /// <summary>
        /// The log that every line is also written to; null when the program keeps no log.
        /// </summary>
        public static TextWriter LogWriter { get; set; }

        public static void WriteLine( string message )
        {
            lock( m_lock )
            {
                if( DefaultRouting == TraceRouting.Always )
                {
                    Console.WriteLine( message );
                }
                LogWriter?.WriteLine( message );
            }
        }

        public static void WriteException( Exception e )
        {
            WriteLine( ExceptionUtils.ToString( e, true, true ) );
        }
    }
}
