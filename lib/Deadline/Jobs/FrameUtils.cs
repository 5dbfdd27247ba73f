using System;
using System.Collections.Generic;
using System.Linq;

namespace Deadline.Jobs
{
    public static class FrameUtils
    {
        /// <summary>
        /// Expands a frame list of single frames and ranges ("1-10"), separated by commas, into its frames in
        /// order, each once. Throws FormatException when it does not parse or holds no frame.
        /// </summary>
        public static int[] Parse( string frameList )
        {
            List<int> frames = new List<int>();
            foreach( string part in ( frameList ?? "" ).Split( ',' ).Select( p => p.Trim() ).Where( p => p.Length > 0 ) )
            {
                int dash = part.IndexOf( '-', 1 );
                string first = dash < 0 ? part : part.Substring( 0, dash );
                string last = dash < 0 ? part : part.Substring( dash + 1 );
                if( !int.TryParse( first, out int start ) || !int.TryParse( last, out int end ) || end < start )
                {
                    throw new FormatException( "The frame list \"" + frameList + "\" could not be parsed at \"" + part + "\"." );
                }
                for( int frame = start; frame <= end; frame++ )
                {
                    frames.Add( frame );
                }
            }
            if( frames.Count == 0 )
            {
                throw new FormatException( "The frame list \"" + frameList + "\" holds no frame." );
            }
            return frames.Distinct().ToArray();
        }

        /// <summary>
        /// Writes frames as "first-last" when they run one after another, else as a comma list.
        /// </summary>
        public static string ToFrameString( int[] frames )
        {
            bool consecutive = frames.Length > 1 && frames.Zip( frames.Skip( 1 ), ( a, b ) => b - a ).All( d => d == 1 );
            return consecutive ? frames[0] + "-" + frames[frames.Length - 1] : string.Join( ",", frames );
        }
    }
}
