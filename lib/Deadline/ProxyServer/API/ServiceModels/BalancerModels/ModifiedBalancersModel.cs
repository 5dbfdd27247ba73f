using Deadline.Balancer;

namespace Deadline.ProxyServer.API.ServiceModels.BalancerModels
{
    /// <summary>
    /// Balancers' Modified and Deleted lists, handed back to BalancerStorage.GetModified on the
    /// next update.
    /// </summary>
    public class ModifiedBalancersModel : ModifiedModel<BalancerInfoSettings>
    {
    }
}
