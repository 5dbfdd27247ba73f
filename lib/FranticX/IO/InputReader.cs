using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace FranticX.IO
{
    /// <summary>
    /// Reads the lines typed at the console, or piped to the program, on a background thread.
    /// </summary>
    public static class InputReader
    {
        private static readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
        private static readonly object m_lock = new object();
        private static Thread m_reader;

        /// <summary>
        /// Waits up to the timeout for a line of input: any line when no words are given, else one of the
        /// words (case aside). With no input (none given, or its end reached) it waits and returns false.
        /// </summary>
        public static bool WaitOnInput( List<string> words, bool unused, int timeoutMs )
        {
            StartReader();
            DateTime until = DateTime.Now.AddMilliseconds( timeoutMs );
            for( TimeSpan left = until - DateTime.Now; left > TimeSpan.Zero; left = until - DateTime.Now )
            {
                if( m_lines.TryTake( out string line, left ) && ( words == null || words.Exists( w => string.Equals( w, line.Trim(), StringComparison.OrdinalIgnoreCase ) ) ) )
                {
                    return true;
                }
            }
            return false;
        }

        private static void StartReader()
        {
            lock( m_lock )
            {
                if( m_reader != null )
                {
                    return;
                }
                m_reader = new Thread( () =>
                {
                    try
                    {
                        for( string line = Console.In.ReadLine(); line != null; line = Console.In.ReadLine() )
                        {
                            m_lines.Add( line );
                        }
                    }
                    catch( Exception )
                    {
                        // No console to read from: no input will come.
                    }
                } ) { IsBackground = true, Name = "InputReader" };
                m_reader.Start();
            }
        }
    }
}
