using System;
using System.Collections.Generic;

using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.StorageDB.Models;

namespace Deadline.RemoteConnectionServer.SerializationModel.JobSubmission
{
    public class CreateJobSubmissionRequest : IValidatable
    {
        public string Username { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // An empty Username is rejected the same as a missing one.
            if( string.IsNullOrEmpty( Username ) )
            {
                validationResults.Add( "Username is required." );
            }
        }
    }

    public class CreateJobSubmissionResponse
    {
        public string SubmissionId { get; set; }
        public JobSubmissionState State { get; set; }
    }

    public class PostSubmissionJobsRequest : IValidatable
    {
        /// <summary>
        /// Each job's Info, Plugin and file names are not checked here.
        /// </summary>
        public List<SubmissionJobInfo> Jobs { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // Unlike most batch requests here, an empty list fails as well as a null one.
            if( Jobs == null || Jobs.Count == 0 )
            {
                validationResults.Add( "Jobs lists the jobs to post, at least one." );
            }
        }
    }

    public class SubmissionJobInfo
    {
        public Dictionary<string, string> Info { get; set; }
        public Dictionary<string, string> Plugin { get; set; }
        public List<string> AuxiliaryFileNames { get; set; }
    }

    public class PostSubmissionJobsResponse
    {
        public string SubmissionId { get; set; }
        public List<string> Warnings { get; set; }
        public List<string> JobIds { get; set; }
    }

    public class GetJobSubmissionsRequest : IValidatable
    {
        public const int MaxRecordsLimit = 100;

        public List<string> SubmissionIdFilters { get; set; }
        public List<string> StateFilters { get; set; }
        public string NextToken { get; set; }
        public int? MaxRecords { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // An absent MaxRecords passes. A given value must be 1 to 100.
            if( MaxRecords < 1 || MaxRecords > MaxRecordsLimit )
            {
                validationResults.Add( "MaxRecords must be from 1 to " + MaxRecordsLimit + "." );
            }
        }
    }

    public class GetJobSubmissionsResponse
    {
        public List<SubmissionStateInfo> Results { get; set; }
        public string NextToken { get; set; }

        /// <summary>
        /// Nested, so it is named GetJobSubmissionsResponse.SubmissionStateInfo.
        /// </summary>
        public class SubmissionStateInfo
        {
            public string SubmissionID { get; set; }
            public List<string> JobIds { get; set; }
            public JobSubmissionState State { get; set; }
        }
    }

    public class StartJobSubmissionResponse
    {
        public string Message { get; set; }
        public List<string> StartedJobIds { get; set; }
    }

    public class CancelJobSubmissionResponse
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// An auxiliary file's part could not be stored.
    /// </summary>
    public class FileUploadException : Exception
    {
        public FileUploadException( string message ) : base( message )
        {
        }
    }
}
