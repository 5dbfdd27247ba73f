namespace Deadline.Slaves
{
    public partial class SlaveInfo
    {
        public string OS { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public partial class SlaveSettings
    {
        /// <summary>
        /// The autoscaling fleet that the worker is registered in, if any.
        /// </summary>
        public string WorkerFleetId { get; set; }
    }
}
