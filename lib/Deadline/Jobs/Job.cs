using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Deadline.Jobs
{
    /// <summary>
    /// A submitted job: its settings from the job info, the plugin info it is rendered with, and its progress.
    /// String members are never null.
    /// </summary>
    public class Job
    {
        public string ID { get; set; } = "";

        [JsonIgnore]
        public string JobId => ID;

        public string Name { get; set; } = "Untitled";
        public string UserName { get; set; } = "";
        public string JobComment { get; set; } = "";
        public string JobDepartment { get; set; } = "";
        public string JobPool { get; set; } = "none";
        public string JobSecondaryPool { get; set; } = "";
        public string JobGroup { get; set; } = "none";
        public string JobBatchName { get; set; } = "";
        public string JobSubmitMachine { get; set; } = "";
        public string RegionName { get; set; } = "";
        public string PluginName { get; set; } = "";
        public string JobFrames { get; set; } = "";
        public int Priority { get; set; } = 50;
        public int JobChunkSize { get; set; } = 1;
        public int JobConcurrentTasks { get; set; } = 1;
        public int MachineLimit { get; set; }
        public TimeSpan TaskTimeout { get; set; } = TimeSpan.Zero;

        public JobStatus Status { get; set; } = JobStatus.Active;
        public int TaskCount { get; set; }
        public int CompletedChunks { get; set; }
        public int ErrorReports { get; set; }
        public DateTime SubmitDateTime { get; set; } = DateTime.MinValue;
        public DateTime StartedDateTime { get; set; } = DateTime.MinValue;
        public DateTime CompletedDateTime { get; set; } = DateTime.MinValue;

        public Dictionary<string, string> PluginInfo { get; set; } = new Dictionary<string, string>();
        public string[] AuxiliarySubmissionFileNames { get; set; } = new string[0];
        public string[] OutputDirectories { get; set; } = new string[0];
        public string[] OutputFileNames { get; set; } = new string[0];
        public string[] BadSlaves { get; set; } = new string[0];

        /// <summary>
        /// Saved by a client that has not finished submitting it yet.
        /// </summary>
        public bool Unsubmitted { get; set; }

        /// <summary>
        /// Once deleted, it may be purged for good.
        /// </summary>
        public bool MarkedForPurge { get; set; }

        public DateTime LastWriteTime { get; set; }

        [JsonIgnore]
        public string SubmitDateTimeString => DateTimeToString( SubmitDateTime );

        [JsonIgnore]
        public string StartedDateTimeString => DateTimeToString( StartedDateTime );

        [JsonIgnore]
        public string CompletedDateTimeString => DateTimeToString( CompletedDateTime );

        /// <summary>
        /// The time the remaining tasks should take at the rate the completed ones took; zero before the first
        /// task completes and once the job is done.
        /// </summary>
        public TimeSpan GetEstimatedRemainingTime()
        {
            if( CompletedChunks == 0 || CompletedChunks >= TaskCount || StartedDateTime == DateTime.MinValue )
            {
                return TimeSpan.Zero;
            }
            TimeSpan perTask = ( DateTime.Now - StartedDateTime ) / CompletedChunks;
            return TimeSpan.FromSeconds( Math.Round( ( perTask * ( TaskCount - CompletedChunks ) ).TotalSeconds ) );
        }

        private static string DateTimeToString( DateTime value )
        {
            return value == DateTime.MinValue ? "" : value.ToString( "yyyy/MM/dd HH:mm:ss" );
        }
    }
}
