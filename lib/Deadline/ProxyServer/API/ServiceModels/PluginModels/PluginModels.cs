using System.Collections.Generic;

namespace Deadline.ProxyServer.API.ServiceModels.PluginModels
{
    /// <summary>
    /// Defaults are empty rather than null, so a body that omits a field leaves it empty.
    /// </summary>
    public class SavePluginConfigSettingsModel
    {
        public string PluginName { get; set; } = "";
        public Dictionary<string, string> MetaData { get; set; } = new Dictionary<string, string>();
    }

    public class RemovePluginConfigSettingsModel
    {
        public string PluginName { get; set; } = "";
        public string[] Keys { get; set; } = new string[0];
    }
}
