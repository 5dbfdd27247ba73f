using Deadline.LimitGroups;

namespace Deadline.ProxyServer.API.ServiceModels.LimitGroupModels
{
    /// <summary>
    /// Built on ModifiedDocumentsModel, not ModifiedModel like the other Modified models here.
    /// </summary>
    public class ModifiedLimitGroupModel : ModifiedDocumentsModel<LimitGroup>
    {
    }
}
