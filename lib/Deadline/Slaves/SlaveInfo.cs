using System;

namespace Deadline.Slaves
{
    /// <summary>
    /// What a worker reports of itself to the repository.
    /// </summary>
    public partial class SlaveInfo
    {
        public string Name { get; set; } = "";
        public string MachineName { get; set; } = "";
        public SlaveStatus Status { get; set; } = SlaveStatus.Unknown;
        public string CurrentJobID { get; set; } = "";
        public string CurrentJobName { get; set; } = "";
        public string CurrentTaskID { get; set; } = "";
        public string LastMessage { get; set; } = "";
        public int CompletedTasks { get; set; }
        public int FailedTasks { get; set; }
        public TimeSpan RunningTime { get; set; }
        public DateTime LastUpdate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// A worker's settings: the pools and groups whose jobs it renders besides those of pool and group "none".
    /// </summary>
    public partial class SlaveSettings
    {
        public string Name { get; set; } = "";
        public string[] Pools { get; set; } = new string[0];
        public string[] Groups { get; set; } = new string[0];
        public DateTime LastWriteTime { get; set; }
    }
}
