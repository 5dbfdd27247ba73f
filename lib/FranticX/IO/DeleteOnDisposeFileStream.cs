using System.IO;

namespace FranticX.IO
{
    /// <summary>
    /// A file stream that deletes its file once it is disposed.
    /// </summary>
    public class DeleteOnDisposeFileStream : FileStream
    {
        public DeleteOnDisposeFileStream( string path, FileMode mode ) : base( path, mode, FileAccess.Read, FileShare.Read | FileShare.Delete )
        {
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            File.Delete( Name );
        }
    }
}
