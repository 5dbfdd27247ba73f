using System.Collections.Generic;

using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RepositorySettingsExporters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.RemoteConnectionServer.SerializationModel.RepositorySettingsExporter
{
    public class ExportSettingsRequest : IValidatable
    {
        public bool IncludeDefaults { get; set; }

        /// <summary>
        /// The kinds of settings to export; every kind when none are given.
        /// </summary>
        public List<string> RepositorySettings { get; set; }

        /// <summary>
        /// Nothing is checked. Export treats a null list and an empty one alike, as every kind.
        /// </summary>
        public void Validate( ref List<string> validationResults )
        {
        }
    }

    public class ExportSettingsResponse
    {
        public Dictionary<string, JToken> Settings { get; set; }
        public Dictionary<string, string> Errors { get; set; }
        public Dictionary<string, string> Warnings { get; set; }
    }

    /// <summary>
    /// Takes the Settings of an export.
    /// </summary>
    public class ImportSettingsRequest : IValidatable
    {
        public bool ExcludeWorkers { get; set; }
        /// <summary>
        /// A body that leaves this out gets Overwrite, the enum's first value.
        /// </summary>
        public SettingImportOperation SettingImportOperation { get; set; }

        /// <summary>
        /// This is read from the JSON key "Settings", the same key as
        /// ExportSettingsResponse.Settings, so an export's settings can be posted back unchanged.
        /// </summary>
        [JsonProperty( "Settings" )]
        public Dictionary<string, JToken> ParsedSettings { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            if( ParsedSettings == null )
            {
                validationResults.Add( "Settings are required." );
            }
        }
    }

    public class ImportSettingsResponse
    {
        public List<string> Imported { get; set; }
        public Dictionary<string, string> Errors { get; set; }
        public Dictionary<string, string> Warnings { get; set; }
    }
}
