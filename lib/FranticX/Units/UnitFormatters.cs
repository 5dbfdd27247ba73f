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
        /// Bytes as "512 B", "1.5 KB", "12.3 GB".
        /// </summary>
        public static UnitFormatter BytesFormatter { get; } = new UnitFormatter( bytes =>
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            // Divides until the value is below 1024 or the unit is TB. For example, 1536 gives
            // "1.5 KB", and larger values stay in TB, such as "2048 TB". Math.Abs makes negative
            // values scale the same way.
            for( ; Math.Abs( bytes ) >= 1024 && unit < units.Length - 1; unit++ )
            {
                bytes /= 1024;
            }
            return bytes.ToString( "0.#" ) + " " + units[unit];
        } );

        /// <summary>
        /// Seconds as "0.52 s", "2 m 5 s", "1 h 2 m 5 s".
        /// </summary>
        public static UnitFormatter TimeFormatter { get; } = new UnitFormatter( seconds =>
        {
            if( seconds < 60 )
            {
                // Below a minute, the value shows up to two decimals, so 59.996 prints as "60 s".
                return seconds.ToString( "0.##" ) + " s";
            }
            // Rounded to whole seconds. Hours do not wrap into days: 3725 gives "1 h 2 m 5 s" and
            // 90000 gives "25 h 0 m 0 s".
            TimeSpan time = TimeSpan.FromSeconds( Math.Round( seconds ) );
            string minutes = time.Minutes + " m " + time.Seconds + " s";
            return time.TotalHours >= 1 ? (int)time.TotalHours + " h " + minutes : minutes;
        } );
    }
}
