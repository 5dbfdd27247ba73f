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
    }
}
