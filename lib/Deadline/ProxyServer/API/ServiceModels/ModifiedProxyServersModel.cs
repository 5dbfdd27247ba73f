namespace Deadline.ProxyServer.API.ServiceModels
{
    /// <summary>
    /// Modified and Deleted lists of the proxy servers' paired info and settings.
    /// </summary>
    public class ModifiedProxyServersModel : ModifiedModel<ProxyServerInfoSettings>
    {
    }
}
