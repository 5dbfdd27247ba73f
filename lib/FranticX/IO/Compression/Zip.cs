using System.IO;
using System.IO.Compression;

namespace FranticX.IO.Compression
{
    public enum CompressionLevel
    {
        None,
        Fast,
        Max
    }

    public static class Zip
    {
        /// <summary>
        /// Writes the files into a new zip archive (replacing one that is there), each under its file name alone, or
        /// under its path when flatten is false.
        /// </summary>
        public static void CompressFiles( string[] files, string archivePath, CompressionLevel level, bool flatten )
        {
            File.Delete( archivePath );
            using( ZipArchive archive = ZipFile.Open( archivePath, ZipArchiveMode.Create ) )
            {
                foreach( string file in files )
                {
                    archive.CreateEntryFromFile( file, flatten ? Path.GetFileName( file ) : file.TrimStart( Path.DirectorySeparatorChar ),
                        level == CompressionLevel.Max ? System.IO.Compression.CompressionLevel.SmallestSize
                        : level == CompressionLevel.Fast ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.NoCompression );
                }
            }
        }
    }
}
