using System.IO;

namespace FranticX.IO
{
    public static class Directory2
    {
        /// <summary>
        /// The files directly in the folder (none from its sub-folders); none when it does not exist.
        /// </summary>
        public static string[] GetFiles( string folder )
        {
            return Directory.Exists( folder ) ? Directory.GetFiles( folder ) : new string[0];
        }
    }
}
