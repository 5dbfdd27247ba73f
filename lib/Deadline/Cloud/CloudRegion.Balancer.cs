using System.Collections.Generic;

namespace Deadline.Cloud
{
    public partial class CloudRegion
    {
        /// <summary>
        /// The cloud plugin, in the repository's cloud/&lt;name&gt;/ folder, that starts and stops the region's instances.
        /// </summary>
        public string PluginName { get; set; } = "";

        public List<GroupMapping> GroupMappings { get; set; } = new List<GroupMapping>();
    }

    public partial class GroupMapping
    {
        /// <summary>
        /// The most instances that the Balancers run for the group in the region.
        /// </summary>
        public int MaximumInstances { get; set; }
    }
}
