using System;

namespace FranticX
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static partial class String2
    {
        /// <summary>
        /// Joins the given parts into one string.
        /// </summary>
        public static string BuildString( params string[] parts )
        {
            return string.Concat( parts );
        }
    }
}
