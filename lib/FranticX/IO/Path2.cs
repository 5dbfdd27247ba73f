using System;
using System.IO;

namespace FranticX.IO
{
    public static class Path2
    {
        public static bool IsPathRooted( string path )
        {
            return !string.IsNullOrEmpty( path ) && Path.IsPathRooted( path );
        }

        public static string Combine( string path1, string path2 )
        {
            return Path.Combine( path1, path2 );
        }

        /// <summary>
        /// The path with both kinds of separator turned into this platform's.
        /// </summary>
        public static string ToPlatformIndependentPath( string path )
        {
            return path?.Replace( '\\', Path.DirectorySeparatorChar ).Replace( '/', Path.DirectorySeparatorChar );
        }

        /// <summary>
        /// Throws ArgumentException when the path is rooted or one of its parts is "..", so that it could leave the
        /// folder it is taken under.
        /// </summary>
        public static void ValidateSubPath( string path )
        {
            path = ToPlatformIndependentPath( path ) ?? "";
            if( path.StartsWith( Path.DirectorySeparatorChar ) || Path.IsPathRooted( path ) || path.Contains( ':' )
                || Array.IndexOf( path.Split( Path.DirectorySeparatorChar ), ".." ) >= 0 )
            {
                throw new ArgumentException( "The path \"" + path + "\" leaves its folder." );
            }
        }

        /// <summary>
        /// Creates a new empty folder in the temp folder and returns its path.
        /// </summary>
        public static string GetUniqueTempFolder()
        {
            return Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) ) ).FullName;
        }
    }
}
