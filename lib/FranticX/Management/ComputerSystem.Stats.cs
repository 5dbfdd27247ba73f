using System;
using System.IO;
using System.Linq;

namespace FranticX.Management
{
    /// <summary>
    /// The machine's load, read from /proc (0 where it cannot be read).
    /// </summary>
    public static partial class ComputerSystem
    {
        /// <summary>
        /// This baseline is shared by all callers. Each read moves it, so interleaved callers each
        /// measure a shorter interval.
        /// </summary>
        private static long[] m_lastCpuTimes;

        /// <summary>
        /// Percent of CPU time busy since the last call (since boot on the first).
        /// </summary>
        public static int CpuUsage
        {
            get
            {
                long[] times = ReadFields( "/proc/stat", "cpu " );
                if( times.Length < 4 )
                {
                    return 0;
                }
                // On the first call the baseline is all zeros, so the result covers the time since
                // boot.
                long[] last = m_lastCpuTimes ?? new long[times.Length];
                m_lastCpuTimes = times;
                long total = times.Sum() - last.Sum();
                long idle = times[3] - last[3];
                // Field 3 is idle time. For example, 200 ticks total with 50 idle gives 75. Two
                // reads within one clock tick give a total of 0, which returns 0.
                return total <= 0 ? 0 : (int)( 100 * ( total - idle ) / total );
            }
        }

        public static long AvailablePhysicalMemory => MemInfo( "MemAvailable:" );

        /// <summary>
        /// Bytes of swap in use.
        /// </summary>
        public static long SwapUsage => MemInfo( "SwapTotal:" ) - MemInfo( "SwapFree:" );

        public static long NetworkBytesReceived => NetworkBytes( 0 );

        public static long NetworkBytesSent => NetworkBytes( 8 );

        /// <summary>
        /// Bytes read from the disks since boot (512-byte sectors).
        /// </summary>
        public static long DiskByteReads => DiskSectors( 5 ) * 512;

        public static long DiskByteWrites => DiskSectors( 9 ) * 512;

        private static long MemInfo( string key )
        {
            long[] kb = ReadFields( "/proc/meminfo", key );
            // /proc/meminfo reports kB. A missing key gives 0.
            return kb.Length > 0 ? kb[0] * 1024 : 0;
        }

        private static long NetworkBytes( int field )
        {
            // After the interface's colon, field 0 is bytes received and field 8 is bytes sent.
            // Loopback is excluded, and header lines have no colon.
            return ReadLines( "/proc/net/dev" ).Where( l => l.Contains( ':' ) && !l.Trim().StartsWith( "lo:" ) )
                .Sum( l => Numbers( l.Substring( l.IndexOf( ':' ) + 1 ) ).ElementAtOrDefault( field ) );
        }

        private static long DiskSectors( int field )
        {
            // Whole disks only (sda, nvme0n1, vda), not their partitions.
            return ReadLines( "/proc/diskstats" ).Select( l => l.Split( ' ', StringSplitOptions.RemoveEmptyEntries ) )
                .Where( f => f.Length > 9 && ( f[2].StartsWith( "nvme" ) ? !f[2].Contains( 'p' ) : !char.IsDigit( f[2][^1] ) ) && !f[2].StartsWith( "loop" ) && !f[2].StartsWith( "ram" ) )
                .Sum( f => long.TryParse( f[field], out long n ) ? n : 0 );
        }

        private static long[] ReadFields( string file, string prefix )
        {
            // The "cpu " prefix, with its space, picks the aggregate line rather than cpu0 or
            // cpu1.
            string line = ReadLines( file ).FirstOrDefault( l => l.StartsWith( prefix ) );
            return line == null ? new long[0] : Numbers( line.Substring( prefix.Length ) );
        }

        private static long[] Numbers( string text )
        {
            // Non-numeric tokens become 0 but keep their position, so field indexes stay aligned.
            return text.Split( ' ', StringSplitOptions.RemoveEmptyEntries ).Select( t => long.TryParse( t, out long n ) ? n : 0 ).ToArray();
        }

        private static string[] ReadLines( string file )
        {
            try
            {
                return File.ReadAllLines( file );
            }
            catch( Exception )
            {
                // Any read failure yields no lines, so every property above returns 0.
                return new string[0];
            }
        }
    }
}
