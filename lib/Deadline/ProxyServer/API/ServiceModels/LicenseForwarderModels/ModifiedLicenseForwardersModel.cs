using Deadline.LicenseForwarder;

namespace Deadline.ProxyServer.API.ServiceModels.LicenseForwarderModels
{
    /// <summary>
    /// Modified and Deleted lists of the license forwarders' paired info and settings.
    /// </summary>
    public class ModifiedLicenseForwardersModel : ModifiedModel<LicenseForwarderInfoSettings>
    {
    }
}
