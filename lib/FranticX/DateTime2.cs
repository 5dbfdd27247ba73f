using System;

namespace FranticX
{
    public static class DateTime2
    {
        /// <summary>
        /// "Never": earlier than any time a timer is set to.
        /// </summary>
        public static DateTime MinValue => DateTime.MinValue;
    }
}
