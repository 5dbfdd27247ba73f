namespace Deadline.ProxyServer.API.ServiceModels.ScriptModels
{
    /// <summary>
    /// An import file of menu items (a JSON array), relative to the repository.
    /// </summary>
    public class ImportScriptMenuModel
    {
        public string FileName { get; set; } = "";
    }
}
