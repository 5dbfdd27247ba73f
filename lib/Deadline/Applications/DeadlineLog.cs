using System.Collections.Generic;

namespace Deadline.Applications
{
    /// <summary>
    /// The most recent lines that a program wrote to its trace.
    /// </summary>
    public class DeadlineLog
    {
        /// <summary>
        /// Keeps only the last 1000 lines: adding the 1001st drops the oldest.
        /// </summary>
        private const int MaximumLines = 1000;

        private readonly Queue<string> m_lines = new Queue<string>();

        public void Add( string line )
        {
            lock( m_lines )
            {
                m_lines.Enqueue( line );
                if( m_lines.Count > MaximumLines )
                {
                    m_lines.Dequeue();
                }
            }
        }

        public string GetLogText()
        {
            lock( m_lines )
            {
                // Joined under the lock, so the text is a consistent snapshot while other threads
                // add lines.
                return string.Join( "\n", m_lines );
            }
        }
    }
}
