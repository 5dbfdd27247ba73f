using Deadline.Dash;

namespace Deadline.ProxyServer.API.ServiceModels.DashModels
{
    /// <summary>
    /// Same Modified and Deleted shape, for portal infrastructure, fleet requests and fleet
    /// instances.
    /// </summary>
    public class ModifiedInfrastructureModel : ModifiedModel<AWSPortalInfrastructure>
    {
    }

    public class ModifiedFleetRequestModel : ModifiedModel<DashFleetRequest>
    {
    }

    public class ModifiedFleetInstanceModel : ModifiedModel<DashFleetInstance>
    {
    }
}
