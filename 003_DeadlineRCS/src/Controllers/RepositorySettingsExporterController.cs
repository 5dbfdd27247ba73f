/*
 * Exposes POST endpoints that export and import repository settings by delegating to the exporter
 * reached through DataController. Both actions follow the same path: await the inherited request
 * validation and return null if it fails, reject a null body, call the exporter with values from
 * the request, then attach its error and warning dictionaries to the response only when they hold
 * a key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Deadline.RepositorySettingsExporters;
using Deadline.RemoteConnectionServer.SerializationModel.RepositorySettingsExporter;
using DeadlineRCS.Controllers.Base;

namespace DeadlineRCS.Controllers
{
   /// <summary>
   /// Controller for internal Export and Import functionality for Repository Settings
   /// </summary>
   [Route("/rcs/v1/settings")]
   public class RepositorySettingsExporterController : BaseController
   {
      /// <summary>
      /// Export repository settings
      /// </summary>
      /// <param name="exportSettingsRequest">Export settings request data structure</param>
      /// <returns>Export settings response data structure</returns>
      [Route("export")]
      [HttpPost]
      public async Task<ExportSettingsResponse> ExportSettingsAsync([FromBody] ExportSettingsRequest exportSettingsRequest)
      {
         if (await IsValidRequestAsync(exportSettingsRequest) == false)
         {
            // A failed validation yields a null result rather than an exception.
            return null;
         }

         // This check runs after validation, so a null body that passes validation still throws
         // here.
         if (exportSettingsRequest is null)
         {
            throw new ArgumentNullException(nameof(exportSettingsRequest));
         }

         bool includeDefaultValues = exportSettingsRequest.IncludeDefaults;
         var repositorySettings = exportSettingsRequest.RepositorySettings;
         // Export returns the settings and fills errors and warnings through out parameters.
         var response = new ExportSettingsResponse()
         {
            Settings = DataController.RepositorySettingsExporter.Export(repositorySettings, includeDefaultValues, out var errors, out var warnings)
         };

         // Empty dictionaries are not attached, so Errors and Warnings stay unset on a clean
         // export.
         if (errors.Keys.Any())
         {
            response.Errors = errors;
         }

         if (warnings.Keys.Any())
         {
            response.Warnings = warnings;
         }

         return response;
      }

      /// <summary>
      /// Import repository settings
      /// </summary>
      /// <param name="importSettingsRequest">Import settings request data structure</param>
      /// <returns>Import settings response data structure</returns>
      [Route("import")]
      [HttpPost]
      public async Task<ImportSettingsResponse> ImportSettingsAsync([FromBody] ImportSettingsRequest importSettingsRequest)
      {
         if (await IsValidRequestAsync(importSettingsRequest) == false)
         {
            return null;
         }

         if (importSettingsRequest is null)
         {
            throw new ArgumentNullException(nameof(importSettingsRequest));
         }

         // The policy bundles the worker exclusion flag and the chosen import operation for the
         // exporter.
         var importPolicy = new ImportPolicy
         {
            ExcludeWorkers = importSettingsRequest.ExcludeWorkers,
            ImportOperation = importSettingsRequest.SettingImportOperation
         };

         // Imported holds the exporter's return value, while errors and warnings come back through
         // out parameters as in export.
         var response = new ImportSettingsResponse
         {
            Imported = DataController.RepositorySettingsExporter.Import(importSettingsRequest.ParsedSettings, importPolicy, out var errors, out var warnings)
         };

         // As with export, error and warning collections are copied onto the response only when
         // they are not empty.
         if (errors.Keys.Any())
         {
            response.Errors = errors;
         }

         if (warnings.Keys.Any())
         {
            response.Warnings = warnings;
         }

         return response;
      }
   }
}
