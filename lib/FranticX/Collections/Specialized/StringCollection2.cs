using System;
using System.Collections.Generic;

namespace FranticX.Collections.Specialized
{
    /// <summary>
    /// A list of strings that can be searched without regard to case.
    /// </summary>
    public class StringCollection2 : List<string>
    {
        public StringCollection2( IEnumerable<string> strings ) : base( strings )
        {
        }

        public int IndexOf( string value, bool ignoreCase )
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return FindIndex( s => string.Equals( s, value, comparison ) );
        }
    }
}
