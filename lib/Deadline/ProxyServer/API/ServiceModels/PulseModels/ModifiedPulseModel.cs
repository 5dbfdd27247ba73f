using Deadline.Pulses;

namespace Deadline.ProxyServer.API.ServiceModels.PulseModels
{
    /// <summary>
    /// Pulses' Modified and Deleted lists, handed back to PulseStorage.GetModified on each update.
    /// </summary>
    public class ModifiedPulseModel : ModifiedModel<PulseInfoSettings>
    {
    }
}
