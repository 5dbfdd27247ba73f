using Deadline.IO;
using Deadline.Scripting;
using FranticX.IO;
using FranticX.IO.Compression;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using Deadline.ProxyServer.API.ServiceModels.PluginModels;
using Deadline.Plugins;
using System.Linq;
using Deadline.ProxyServer.DeadlineModels;

namespace DeadlineRCS.LegacyControllers.FileSystem
{
    /// <summary>
    /// Packs the plugin's pre-load scripts into a zip and streams it back; the archive is removed
    /// once the response stream is disposed.
    /// </summary>
    [ApiController]
    [Route("/fs/plugin")]
    public class PluginsController : BaseLegacyController
    {
        [Route("preload/scripts")]
        [HttpGet]
        public FileStreamResult GetPreLoadScripts(string pluginFolder)
        {
            // Check for directory escaping
            Path2.ValidateSubPath(pluginFolder);

            // Copy output to temp dir.
            string tempDir = Path2.GetUniqueTempFolder();

            // Create a zip of that temp dir
            string tempZipDir = Path.GetTempPath();
            // A fresh GUID name keeps concurrent requests from writing to the same archive in the
            // shared temp directory.
            string tempZipUniqueName = Guid.NewGuid().ToString();
            string outputArchivePath = Path2.Combine(tempZipDir, Path.ChangeExtension(tempZipUniqueName, ".zip"));
            try
            {
                DataController.PluginStorage.GetPreLoadScripts(pluginFolder, tempDir, false);
                // Only the top-level files of the temp folder go into the archive, and the folder is
                // deleted right after, whether or not that worked, since the zip holds everything needed.
                Zip.CompressFiles(Directory2.GetFiles(tempDir), outputArchivePath, CompressionLevel.Max, true);
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }

            // Prepare response with .zip
            FileInfo tempZipFile = new(outputArchivePath);
            // Length is read from disk before the stream opens so the client gets an exact
            // Content-Length.
            Response.ContentLength = tempZipFile.Length;
            // The stream deletes the zip when disposed, which happens after the response body is
            // written, so no temp archive outlives the request.
            DeleteOnDisposeFileStream deleteOnDisposeFileStream = new(outputArchivePath, FileMode.Open);
            return new FileStreamResult(deleteOnDisposeFileStream, "application/octet-stream");
        }
    }
}
