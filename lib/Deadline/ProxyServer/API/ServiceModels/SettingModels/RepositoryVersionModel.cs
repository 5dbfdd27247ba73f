namespace Deadline.ProxyServer.API.ServiceModels.SettingModels
{
    /// <summary>
    /// Empty by default, so a body without Version leaves it empty rather than null.
    /// </summary>
    public class RepositoryVersionModel
    {
        public string Version { get; set; } = "";
    }
}
