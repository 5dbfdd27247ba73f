using System.Collections.Generic;

namespace Deadline.Plugins
{
    /// <summary>
    /// A plugin's configuration: its settings, its icon (base64 PNG, empty when it has none) and, for an event
    /// plugin, the meta data that its events keep.
    /// </summary>
    public class PluginConfigSettings
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
        public string Icon { get; set; } = "";
        public Dictionary<string, string> MetaData { get; set; } = new Dictionary<string, string>();
    }
}
