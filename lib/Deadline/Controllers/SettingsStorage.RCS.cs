using Deadline.Configuration;

namespace Deadline.Controllers
{
    public partial class SettingsStorage
    {
        /// <summary>
        /// Takes the filters of the most recent network settings on every call.
        /// </summary>
        public DeadlineNetworkFilters GetNetworkFilters()
        {
            return GetRecentNetworkSettings().NetworkFilters;
        }
    }
}
