using System.Collections.Generic;

using Deadline.RemoteConnectionServer.SerializationModel.Common;

namespace Deadline.RemoteConnectionServer.SerializationModel.Jobs
{
    /// <summary>
    /// A new job from an existing one: its name (the old one's when empty), frames and chunk size; a
    /// maintenance job renders the frames from its start to its end frame instead of the frame list.
    /// </summary>
    public class ResubmitJobRequest : IValidatable
    {
        public string jobName { get; set; }
        public string frameList { get; set; }
        public int chunkSize { get; set; } = 1;
        public bool submitSuspended { get; set; }
        public bool maintenanceJob { get; set; }
        public int maintenanceJobStartFrame { get; set; }
        public int maintenanceJobEndFrame { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            if( !maintenanceJob && string.IsNullOrWhiteSpace( frameList ) )
            {
                validationResults.Add( "frameList must give the frames to render." );
            }
            if( chunkSize < 1 )
            {
                validationResults.Add( "chunkSize must be 1 or more." );
            }
        }
    }
}
