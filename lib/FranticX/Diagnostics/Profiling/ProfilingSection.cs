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
    }
}
