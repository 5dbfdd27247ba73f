using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using Deadline.ProxyServer.API.ServiceModels;
using FranticX.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The repository's files (/fs/folder, /fs/submission); every path is relative to the repository and may not
    /// leave it.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// The full path of a path in the repository; ArgumentException when it would leave the repository.
        /// </summary>
        private static string RepositoryPath( string subPath )
        {
            subPath = Path2.ToPlatformIndependentPath( subPath ?? "" );
            Path2.ValidateSubPath( subPath );
            return Path.Combine( DataController.RepositoryStorage.Root, subPath );
        }

        public string GetFilePath( string file )
        {
            return RepositoryPath( file );
        }

        public bool DoesSubFolderExist( string subDirectory )
        {
            return Directory.Exists( RepositoryPath( subDirectory ) );
        }

        public bool DoesSupportChunkedTransfer()
        {
            return true;
        }

        /// <summary>
        /// The names of the folder's sub-folders.
        /// </summary>
        public string[] ListFolders( string subDirectory )
        {
            string folder = RepositoryPath( subDirectory );
            return Directory.Exists( folder ) ? Directory.GetDirectories( folder ).Select( Path.GetFileName ).OrderBy( n => n ).ToArray() : new string[0];
        }

        /// <summary>
        /// The sub-folders of each of the folder's sub-folders given, as "subFolder/name".
        /// </summary>
        public string[] ListFoldersWithSubDirs( string[] subFolders, string subDirectory )
        {
            return ( subFolders ?? new string[0] ).SelectMany( f => ListFolders( Path.Combine( subDirectory ?? "", f ) ).Select( n => f + "/" + n ) ).ToArray();
        }

        /// <summary>
        /// The files directly in the folder, each with its "md5" (hex), "size" (bytes) or, for any other metadata
        /// type, its last write time (UTC, ISO 8601).
        /// </summary>
        public Dictionary<string, string> GetNetworkFileList( string subDirectory, string fileMetadataType )
        {
            return Directory2.GetFiles( RepositoryPath( subDirectory ) ).Select( f => new FileInfo( f ) ).ToDictionary( f => f.Name, f =>
                string.Equals( fileMetadataType, "md5", StringComparison.OrdinalIgnoreCase ) ? Convert.ToHexString( MD5.HashData( File.ReadAllBytes( f.FullName ) ) ).ToLowerInvariant()
                : string.Equals( fileMetadataType, "size", StringComparison.OrdinalIgnoreCase ) ? f.Length.ToString() : f.LastWriteTimeUtc.ToString( "o" ) );
        }

        /// <summary>
        /// A zip of the folder, deleted once read.
        /// </summary>
        public Stream LoadFolder( string subDirectory )
        {
            string archive = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) + ".zip" );
            ZipFile.CreateFromDirectory( RepositoryPath( subDirectory ), archive );
            return new DeleteOnDisposeFileStream( archive, FileMode.Open );
        }

        /// <summary>
        /// A zip of the files, each under its path in the repository, deleted once read.
        /// </summary>
        public Stream LoadFilesList( string[] fileList )
        {
            string archive = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) + ".zip" );
            using( ZipArchive zip = ZipFile.Open( archive, ZipArchiveMode.Create ) )
            {
                foreach( string file in fileList ?? new string[0] )
                {
                    zip.CreateEntryFromFile( RepositoryPath( file ), Path2.ToPlatformIndependentPath( file ).Replace( '\\', '/' ) );
                }
            }
            return new DeleteOnDisposeFileStream( archive, FileMode.Open );
        }

        /// <summary>
        /// Up to chunk bytes of the file from position (the whole file without them); the response's Content-Range
        /// tells which part of how much.
        /// </summary>
        public async System.Threading.Tasks.Task<FileResult> GetFileChunkedAsync( string file, string position, string chunk, IHeaderDictionary responseHeaders )
        {
            using( FileStream stream = File.OpenRead( RepositoryPath( file ) ) )
            {
                long start = Math.Min( long.TryParse( position, out long p ) ? p : 0, stream.Length );
                byte[] buffer = new byte[Math.Min( long.TryParse( chunk, out long c ) ? c : stream.Length, stream.Length - start )];
                stream.Position = start;
                await stream.ReadExactlyAsync( buffer );
                responseHeaders["Content-Range"] = "bytes " + start + "-" + ( start + buffer.Length - 1 ) + "/" + stream.Length;
                return new FileContentResult( buffer, "application/octet-stream" );
            }
        }

        /// <summary>
        /// Writes an uploaded file into the folder, or a part of it at the start that Content-Range ("bytes
        /// start-end/total") gives (a part at 0 starts the file anew). The data is refused when its size differs from
        /// the Content-Length or its MD5 (hex or base64) from the one given, and a part when it would leave a gap.
        /// </summary>
        public async System.Threading.Tasks.Task<BatchStatus> PostFileAsync( string subDirectory, string transactionID, string fileName, string md5Hash, string contentLength, string contentRange, byte[] data )
        {
            string path = RepositoryPath( Path.Combine( subDirectory ?? "", fileName ?? "" ) );
            data ??= new byte[0];
            Match range = Regex.Match( contentRange ?? "", @"bytes\s+(\d+)-" );
            long start = range.Success ? long.Parse( range.Groups[1].Value ) : 0;
            byte[] hash = MD5.HashData( data );
            if( long.TryParse( contentLength, out long length ) && length != data.Length )
            {
                return new BatchStatus { ErrorDescription = "The file \"" + fileName + "\" arrived with " + data.Length + " of its " + length + " bytes." };
            }
            if( !string.IsNullOrEmpty( md5Hash ) && !md5Hash.Equals( Convert.ToHexString( hash ), StringComparison.OrdinalIgnoreCase ) && md5Hash != Convert.ToBase64String( hash ) )
            {
                return new BatchStatus { ErrorDescription = "The file \"" + fileName + "\" does not match its MD5 hash." };
            }
            if( start > ( File.Exists( path ) ? new FileInfo( path ).Length : 0 ) )
            {
                return new BatchStatus { ErrorDescription = "The part of \"" + fileName + "\" at byte " + start + " leaves a gap after the bytes stored." };
            }
            Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            using( FileStream stream = new FileStream( path, start > 0 ? FileMode.Open : FileMode.Create ) )
            {
                stream.Position = start;
                await stream.WriteAsync( data );
            }
            return new BatchStatus();
        }

        /// <summary>
        /// The file of that name in the repository's submission folder.
        /// </summary>
        public Stream DownloadInstallerAndClientScripts( string name )
        {
            return File.OpenRead( RepositoryPath( Path.Combine( "submission", name ?? "" ) ) );
        }
    }
}
