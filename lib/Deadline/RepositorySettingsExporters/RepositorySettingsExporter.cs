using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.LimitGroups;
using Deadline.Net.Secret;
using Deadline.Pools;
using Deadline.ProxyServer.API.Commands.DB;
using Deadline.Slaves;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.RepositorySettingsExporters
{
    /// <summary>
    /// Overwrite replaces what is stored of a kind (the groups and workers not imported stay); Merge adds the imported
    /// settings to it.
    /// </summary>
    public enum SettingImportOperation
    {
        Overwrite,
        Merge
    }

    public class ImportPolicy
    {
        public bool ExcludeWorkers { get; set; }
        public SettingImportOperation ImportOperation { get; set; }
    }

    /// <summary>
    /// The repository's settings as JSON, by kind: NetworkSettings (an object), Pools and Groups (lists of names),
    /// LimitGroups and WorkerSettings (objects of the limit groups' and workers' settings by name), SecretsManagement
    /// (Enabled, AdminName, and AdminPassword on import). Errors and warnings
    /// are by kind.
    /// </summary>
    public class RepositorySettingsExporter
    {
        private const string WorkerSettings = "WorkerSettings";

        /// <summary>
        /// Get reads a kind as JSON and Save stores JSON back. Defaults is an object whose JSON
        /// form gives the kind's default values; only NetworkSettings has one, so only it drops
        /// defaults on export.
        /// </summary>
        private readonly Dictionary<string, (Func<JToken> Get, Action<JToken> Save, object Defaults)> m_kinds;

        public RepositorySettingsExporter( DataController dataController )
        {
            SettingsStorage settings = dataController.SettingsStorage;
            LimitGroupStorage limits = dataController.LimitGroupStorage;
            SlaveStorage slaves = dataController.SlaveStorage;
            // Names are matched exactly, since the dictionary uses the default comparer: "pools"
            // is not a kind. On import, WorkerSettings ignores its keys and saves each value, so
            // the worker name inside each SlaveSettings decides which worker is written.
            m_kinds = new Dictionary<string, (Func<JToken>, Action<JToken>, object)>
            {
                ["NetworkSettings"] = (() => JToken.FromObject( settings.GetRecentNetworkSettings() ), t => settings.SaveNetworkSettings( t.ToObject<DeadlineNetworkSettings>() ), new DeadlineNetworkSettings()),
                ["Pools"] = (() => JToken.FromObject( settings.GetPoolCollections( ProxyWebService.PoolsID ).Names ),
                    t => settings.SavePoolCollections( new PoolCollections { Names = t.ToObject<List<string>>() }, ProxyWebService.PoolsID ), null),
                ["Groups"] = (() => JToken.FromObject( settings.GetPoolCollections( ProxyWebService.GroupsID ).Names ),
                    t => settings.SavePoolCollections( new PoolCollections { Names = t.ToObject<List<string>>() }, ProxyWebService.GroupsID ), null),
                ["LimitGroups"] = (() => JToken.FromObject( limits.GetLimitGroups().ToDictionary( g => g.Name ) ), t =>
                {
                    // A group that UpdateLimitGroupProperties returns false for is saved as a
                    // whole instead.
                    foreach( LimitGroup group in t.ToObject<Dictionary<string, LimitGroup>>().Values.Where( g => !limits.UpdateLimitGroupProperties( g ) ) )
                    {
                        limits.SaveLimitGroup( group );
                    }
                }, null),
                ["SecretsManagement"] = (() => JToken.FromObject( dataController.SecretsManagementServerController.GetSettings() ),
                    t => dataController.SecretsManagementServerController.SaveSettings( t.ToObject<SecretsManagementSettings>() ), null),
                [WorkerSettings] = (() => JToken.FromObject( slaves.GetSlaveNames().ToDictionary( n => n, n => slaves.GetSlaveSettings( n ) ) ),
                    t => t.ToObject<Dictionary<string, SlaveSettings>>().Values.ToList().ForEach( slaves.SaveSlaveSettings ), null),
            };
        }

        /// <summary>
        /// The settings of the kinds named (every kind when none are); without includeDefaults, a kind's values that
        /// are its defaults are left out.
        /// </summary>
        public Dictionary<string, JToken> Export( List<string> kinds, bool includeDefaults, out Dictionary<string, string> errors, out Dictionary<string, string> warnings )
        {
            errors = new Dictionary<string, string>();
            warnings = new Dictionary<string, string>();
            Dictionary<string, JToken> exported = new Dictionary<string, JToken>();
            // Both a null list and an empty one export every kind.
            foreach( string kind in kinds?.Count > 0 ? kinds : m_kinds.Keys.ToList() )
            {
                if( !m_kinds.TryGetValue( kind, out var settings ) )
                {
                    // An unknown kind is reported and the others still export.
                    errors[kind] = NotAKind( kind );
                    continue;
                }
                // The exported entry and value are the same token, so removing defaults below
                // changes the exported entry.
                JToken value = exported[kind] = settings.Get();
                if( !includeDefaults && settings.Defaults != null )
                {
                    // A property whose value deep-equals the default's is removed, and one that
                    // differs stays. The cast holds because only NetworkSettings has Defaults and
                    // it exports an object. ToList comes first because properties cannot be
                    // removed while enumerated.
                    JObject.FromObject( settings.Defaults ).Properties().Where( p => JToken.DeepEquals( value[p.Name], p.Value ) ).ToList().ForEach( p => ( (JObject)value ).Remove( p.Name ) );
                }
            }
            return exported;
        }

        /// <summary>
        /// Stores the settings by the policy's operation (the workers' only without ExcludeWorkers); returns the kinds
        /// imported.
        /// </summary>
        public List<string> Import( Dictionary<string, JToken> parsed, ImportPolicy policy, out Dictionary<string, string> errors, out Dictionary<string, string> warnings )
        {
            errors = new Dictionary<string, string>();
            warnings = new Dictionary<string, string>();
            List<string> imported = new List<string>();
            // Each kind is saved on its own, so a failure in one leaves the kinds already saved in
            // place.
            foreach( (string kind, JToken value) in parsed )
            {
                if( !m_kinds.TryGetValue( kind, out var settings ) )
                {
                    errors[kind] = NotAKind( kind );
                }
                else if( policy.ExcludeWorkers && kind == WorkerSettings )
                {
                    warnings[kind] = "The workers' settings were left out.";
                }
                else
                {
                    try
                    {
                        // Overwrite saves the imported value as it is. Merge merges it into what
                        // is stored: same-named properties take the imported values, others stay,
                        // and arrays join without duplicates. For example, ["a","b"] merged with
                        // ["b","c"] saves ["a","b","c"].
                        JToken stored = policy.ImportOperation == SettingImportOperation.Merge ? settings.Get() : null;
                        ( stored as JContainer )?.Merge( value, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union } );
                        settings.Save( stored ?? value );
                        imported.Add( kind );
                    }
                    catch( JsonException e )
                    {
                        errors[kind] = e.Message;
                    }
                }
            }
            return imported;
        }

        private static string NotAKind( string kind )
        {
            return "\"" + kind + "\" is not a kind of settings.";
        }
    }
}
