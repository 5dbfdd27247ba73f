using System;

namespace FranticX.Units
{
    /// <summary>
    /// Formats a quantity with its unit.
    /// </summary>
    public class UnitFormatter
    {
        private readonly Func<double, string> m_format;

        public UnitFormatter( Func<double, string> format )
        {
            m_format = format;
        }

        public string ToString( double value )
        {
            return m_format( value );
        }
    }

    public static class UnitFormatters
    {
        /// <summary>
        /// Seconds as "0.52 s", "2 m 5 s", "1 h 2 m 5 s".
        /// </summary>
        public static UnitFormatter TimeFormatter { get; } = new UnitFormatter( seconds =>
        {
            if( seconds < 60 )
            {
                return seconds.ToString( "0.##" ) + " s";
            }
            TimeSpan time = TimeSpan.FromSeconds( Math.Round( seconds ) );
            string minutes = time.Minutes + " m " + time.Seconds + " s";
            return time.TotalHours >= 1 ? (int)time.TotalHours + " h " + minutes : minutes;
        } );
    }
}
