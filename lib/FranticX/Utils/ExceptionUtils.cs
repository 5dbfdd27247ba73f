/*
 * Turns an exception into readable text, one entry per exception in its inner chain, each giving
 * type name and message, optionally followed by its stack trace.
 */
using System;
using System.Text;

namespace FranticX.Utils
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// Describes an exception by its type and message, optionally with its stack trace and its inner exceptions.
        /// </summary>
        public static string ToString( Exception exception, bool includeStackTrace = false, bool includeInnerExceptions = true )
        {
            StringBuilder text = new StringBuilder();
            // When inner exceptions are excluded, the step yields null, so only the outer
            // exception is written; a null exception gives an empty string.
            for( Exception e = exception; e != null; e = includeInnerExceptions ? e.InnerException : null )
            {
                if( text.Length > 0 )
                {
                    text.Append( Environment.NewLine ).Append( "---> " );
                }
                text.Append( e.GetType().Name ).Append( ": " ).Append( e.Message );
                // An exception that was never thrown has no stack trace, so none is appended.
                if( includeStackTrace && e.StackTrace != null )
                {
                    text.Append( Environment.NewLine ).Append( e.StackTrace );
                }
            }
            return text.ToString();
        }
    }
}
