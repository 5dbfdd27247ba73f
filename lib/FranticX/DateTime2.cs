using System;

namespace FranticX
{
    /// <summary>
    /// Date and time helpers.
    /// </summary>
    public static class DateTime2
    {
        /// <summary>
        /// The earliest date: a time that has always passed.
        /// </summary>
        public static readonly DateTime MinValue = DateTime.MinValue;
    }
}
