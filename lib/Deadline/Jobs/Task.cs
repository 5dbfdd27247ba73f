using System;

using Newtonsoft.Json;

namespace Deadline.Jobs
{
    /// <summary>
    /// One task of a job: a chunk of its frames that one worker renders.
    /// </summary>
    public class Task
    {
        public string JobID { get; set; } = "";
        public int TaskID { get; set; }
        public int[] FrameList { get; set; } = new int[0];
        public string Frames { get; set; } = "";
        public TaskStatus Status { get; set; } = TaskStatus.Queued;
        public string SlaveName { get; set; } = "";
        public int Errors { get; set; }
        public DateTime StartDateTime { get; set; } = DateTime.MinValue;
        public DateTime CompletedDateTime { get; set; } = DateTime.MinValue;
        public double Progress { get; set; }
        public string RenderInfo { get; set; } = "";

        [JsonIgnore]
        public string ID => JobID + "_" + TaskID;
    }
}
