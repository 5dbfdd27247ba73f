using System;
using System.Diagnostics;

namespace FranticX.Diagnostics.Profiling
{
    /// <summary>
    /// A named section of a program's run that is timed for profiling.
    /// </summary>
    public class ProfilingSection
    {
        public ProfilingSection( string category, string name )
        {
            Category = category;
            Name = name;
        }

        public string Category { get; }

        public string Name { get; }

        private readonly Stopwatch m_stopwatch = new Stopwatch();

        /// <summary>
        /// The time between Begin and End (until End, the time so far).
        /// </summary>
        public TimeSpan TimeSpan => m_stopwatch.Elapsed;

        public void Begin()
        {
            m_stopwatch.Restart();
        }

        public void End()
        {
            m_stopwatch.Stop();
        }
    }
}
