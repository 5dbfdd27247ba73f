/*
 * HTTP endpoints under /fs/folder that list, test, download and upload files by handing each
 * request to the shared LegacyService. Each path from the client is first checked with
 * Path2.ValidateSubPath, and a failed check raises RequestValidationException or
 * AuthorizationException. Downloads are returned as octet-stream FileStreamResults. GetFileAsync
 * either streams the whole stored file or delegates chunked transfer based on request headers.
 * PostFile reads the body into a byte array, normalizes and scopes the target directory and file
 * name, then forwards everything to PostFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Deadline.Controllers;
using Deadline.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Configuration;
using DeadlineRCS.LegacyControllers.Base;
using Deadline.RCS.Http.Logging;
using Deadline.ProxyServer.API.Commands.DB;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using FranticX.IO;

namespace DeadlineRCS.LegacyControllers.DataBase
{
    [ApiController]
    [Route("/fs/folder")]
    public class FilesController : BaseLegacyController
    {
        [Route("list/folders")]
        [HttpGet]
        public string[] ListFolders(string subDirectory)
        {
            // A null or empty subDirectory passes this check, so the service receives it
            // unchanged.
            if (!IsRequestedSubPathValid(subDirectory))
                throw new RequestValidationException("Cannot access requested subDirectory");
            return LegacyService.ListFolders(subDirectory);
        }

        [Route("list/files")]
        [HttpGet]
        public Dictionary<string, string> GetNetworkFileList(string subDirectory, string fileMetadataType)
        {
            if (!IsRequestedSubPathValid(subDirectory))
                throw new RequestValidationException("Cannot access requested subDirectory");
            return LegacyService.GetNetworkFileList(subDirectory, fileMetadataType);
        }

        [Route("exist")]
        [HttpGet]
        public bool DoesSubFolderExist(string subDirectory)
        {
            if (!IsRequestedSubPathValid(subDirectory))
                throw new RequestValidationException("Cannot access requested subDirectory");
            return LegacyService.DoesSubFolderExist(subDirectory);
        }

        [Route("load/files")]
        [HttpPost]
        public FileStreamResult LoadFilesList([FromBody] string[] fileList)
        {
            // A null list skips validation entirely; otherwise one bad entry rejects the whole
            // request.
            if (fileList != null && fileList.Any(f => !IsRequestedSubPathValid(f)))
                throw new RequestValidationException("Cannot access requested file");
            return new FileStreamResult(LegacyService.LoadFilesList(fileList), "application/octet-stream");
        }

        [Route("list/foldersWithSubdirs")]
        [HttpPost]
        public string[] ListFoldersWithSubDirs(string subDirectory, [FromBody] string[] subFolders)
        {
            if (!IsRequestedSubPathValid(subDirectory))
                throw new RequestValidationException("Cannot access requested subDirectory");
            if (subFolders != null && subFolders.Any(f => !IsRequestedSubPathValid(f)))
                throw new RequestValidationException("Cannot access requested subFolders");
            // The service takes subFolders first and subDirectory second, the reverse of this
            // action's parameter order.
            return LegacyService.ListFoldersWithSubDirs(subFolders, subDirectory);
        }

        [Route("support/chunks")]
        [HttpGet]
        public bool DoesSupportChunkedTransfer()
        {
            return LegacyService.DoesSupportChunkedTransfer();
        }

        [Route("load/folder")]
        [HttpGet]
        public FileStreamResult GetFolder(string subDirectory)
        {
            if (!IsRequestedSubPathValid(subDirectory))
                throw new RequestValidationException("Cannot access requested subDirectory");
            return new FileStreamResult(LegacyService.LoadFolder(subDirectory), "application/octet-stream");

        }

        [Route("load/file")]
        [HttpGet]
        public async Task<ActionResult> GetFileAsync(string file)
        {
            // The error response is written here by the handler, so an EmptyResult is returned to
            // avoid adding any further content.
            if (!IsRequestedSubPathValid(file))
            {
                await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
                    new RequestValidationException("Cannot access requested file"), HttpContext);
                return new EmptyResult();
            }
            var transferChunks = GetHeaderValue("TransferChunks");
            // Only the exact, case-sensitive value "true" selects chunked mode; "True" or any
            // other value falls through to the whole-file download. The Position and Chunk headers
            // are passed as raw strings and may be null.
            if (!string.IsNullOrEmpty(transferChunks) && transferChunks.Equals("true"))
            {
                return await LegacyService.GetFileChunkedAsync(file, GetHeaderValue("Position"), GetHeaderValue("Chunk"),
                  Response.Headers);
            }
            else
            {
                // The service maps the client path to a stored path, whose size becomes
                // Content-Length before the file is opened for streaming.
                var storedFilePath = LegacyService.GetFilePath(file);
                var fileInfo = new FileInfo(storedFilePath);
                Response.ContentLength = fileInfo.Length;
                return new FileStreamResult(System.IO.File.OpenRead(storedFilePath), "application/octet-stream");
            }
        }

        [Route("upload/file")]
        [HttpPost]
        public async Task<BatchStatus> PostFile(string subDirectory, string transactionID)
        {
            // Both validation exceptions are caught below, their responses are written by
            // HttpExceptionHandler, and null is returned in place of a BatchStatus.
            try
            {
                var fileName = GetHeaderValue("FileName");
                var md5Hash = GetHeaderValue("Content-MD5");
                var contentLength = GetHeaderValue("Content-Length");
                var rangeHeader = GetHeaderValue("Content-Range");
                // The body is read in full before any argument is checked.
                var data = await GetFileAsByteArrayAsync();
                // Unlike the read endpoints, an empty subDirectory is rejected here.
                if (string.IsNullOrEmpty(subDirectory))
                    throw new RequestValidationException("subDirectory is empty or missing in the request");
                string subDirectoryNormalized = Path2.ToPlatformIndependentPath(subDirectory);
                // A directory outside an upload-enabled storage folder raises
                // AuthorizationException, whereas a malformed file name raises
                // RequestValidationException.
                if (!IsScopedDirectoryValid(subDirectoryNormalized))
                    throw new AuthorizationException("Cannot upload to requested subDirectory");

                if (string.IsNullOrEmpty(fileName))
                    throw new RequestValidationException("FileName is empty or missing in the request");
                string fileNameNormalized = Path2.ToPlatformIndependentPath(fileName);
                if (!IsScopedFilenameValid(fileNameNormalized))
                    throw new RequestValidationException("Cannot upload to requested FileName");

                // The normalized directory and file name are forwarded, while transactionID and
                // the MD5, length and range headers pass through unchecked.
                return await LegacyService.PostFileAsync(subDirectoryNormalized, transactionID, fileNameNormalized, md5Hash, contentLength, rangeHeader, data);
            }
            catch (AuthorizationException ae)
            {
                await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(ae, HttpContext);
                return null;
            }
            catch (RequestValidationException re)
            {
                await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(re, HttpContext);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the header is absent or empty; repeated values are joined with commas,
        /// so two Position values "0" and "10" give "0,10".
        /// </summary>
        private string GetHeaderValue(string headerName)
        {
            StringValues value = Request.Headers[headerName];
            if (StringValues.IsNullOrEmpty(value))
                return null;
            return string.Join(",", (string[])value);

        }

        private async Task<byte[]> GetFileAsByteArrayAsync()
        {
            // Content-Length only sets the initial capacity, and an absent header gives zero so
            // the stream grows as it is copied.
            using (var memory = new MemoryStream((int)(Request.ContentLength ?? 0)))
            {
                await Request.Body.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Accepts a directory only if ValidateSubPath does not throw ArgumentException and its
        /// first component is allowed for uploads.
        /// </summary>
        private static bool IsScopedDirectoryValid(string subDirectory)
        {
            try
            {
                Path2.ValidateSubPath(subDirectory);
            }
            catch (ArgumentException)
            {
                return false;
            }
            subDirectory = Path2.ToPlatformIndependentPath(subDirectory);

            // The first piece before Path.DirectorySeparatorChar, or the whole string when there
            // is none, names the top-level storage folder; for "jobs" + separator + "abc" it is
            // "jobs".
            var directoryComponents = subDirectory.Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
            var uploadSubFolder = directoryComponents[0];
            return Deadline.StorageDB.StorageFolders.IsUploadAllowed(uploadSubFolder);
        }

        private static bool IsRequestedSubPathValid(string subPath)
        {
            // An empty or null path counts as valid, leaving the service to decide what it means.
            if (string.IsNullOrEmpty(subPath))
                return true;
            try
            {
                // Any ArgumentException from ValidateSubPath marks the path invalid; other
                // exception types still propagate.
                Path2.ValidateSubPath(Path2.ToPlatformIndependentPath(subPath));
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        private static bool IsScopedFilenameValid(string filename)
        {
            try
            {
                Path2.ValidateSubPath(filename);
            }
            catch (ArgumentException)
            {
                return false;
            }
            filename = Path2.ToPlatformIndependentPath(filename);

            // After normalization, a name containing the directory separator is refused, so only a
            // bare file name is accepted and subfolders must be given through subDirectory.
            if (filename.Contains(Path.DirectorySeparatorChar))
                return false;

            return true;
        }

    }
}
