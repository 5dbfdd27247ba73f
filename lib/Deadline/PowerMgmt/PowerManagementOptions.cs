using Deadline.StorageDB.MongoDB;

namespace Deadline.PowerMgmt
{
    /// <summary>
    /// The farm's power management options, as the clients that edit them save them.
    /// </summary>
    public partial class PowerManagementOptions : OpaqueDocument
    {
    }
}
