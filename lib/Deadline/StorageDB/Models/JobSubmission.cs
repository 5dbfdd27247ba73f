using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Deadline.StorageDB.Models
{
    [JsonConverter( typeof( StringEnumConverter ) )]
    public enum JobSubmissionState
    {
        Created,
        Started,
        Cancelled
    }

    /// <summary>
    /// A user's submission of jobs: they are stored as they are posted and queued together once it is started.
    /// </summary>
    public class JobSubmission
    {
        public string SubmissionID { get; set; }
        public string Username { get; set; }
        public JobSubmissionState State { get; set; }
        public List<string> JobIds { get; set; } = new List<string>();
    }
}
