using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Deadline.Jobs;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using Deadline.StorageDB.Models;
using Deadline.StorageDB.MongoDB;
using Deadline.Submission;

using Task = System.Threading.Tasks.Task;

namespace Deadline.Controllers.Submission
{
    /// <summary>
    /// A job of a submission: its job info and plugin info (as deadlinecommand reads them) and its auxiliary files'
    /// names.
    /// </summary>
    public class SubmissionJob
    {
        public Dictionary<string, string> Info { get; set; }
        public Dictionary<string, string> Plugin { get; set; }
        public List<string> AuxiliaryFileNames { get; set; }
    }

    /// <summary>
    /// Which submissions a page holds: those after LastId (in id order) whose values are listed in the filters by
    /// key, at most MaxRecords.
    /// </summary>
    public class GetSubmissionFilters
    {
        public const string SubmissionIdKey = "SubmissionId";
        public const string StateKey = "State";

        public Dictionary<string, List<string>> FilterDict { get; set; }
        public string LastId { get; set; }
        public int MaxRecords { get; set; }
    }

    public class SubmissionsPage
    {
        public List<JobSubmission> Results { get; set; }
        public bool HasMoreItems { get; set; }
    }

    /// <summary>
    /// The users' job submissions, kept in the database. A submission takes jobs while it is Created; started, its
    /// jobs are queued; cancelled, they are deleted. A refused call throws RequestValidationException with the reason.
    /// </summary>
    public class JobSubmissionController
    {
        private readonly DataController m_dataController;

        public JobSubmissionController( DataController dataController )
        {
            m_dataController = dataController;
        }

        private MongoGenericStorage<JobSubmission> Submissions => new MongoGenericStorage<JobSubmission>( m_dataController.DeadlineMongoDB, "JobSubmissions" );

        public Task<(string, JobSubmissionState)> CreateSubmissionAsync( string username )
        {
            JobSubmission submission = new JobSubmission { SubmissionID = Guid.CreateVersion7().ToString( "N" ), Username = username };
            Submissions.Save( submission.SubmissionID, submission );
            return Task.FromResult( (submission.SubmissionID, submission.State) );
        }

        /// <summary>
        /// Stores the jobs (suspended, not yet submitted) with their tasks, when each job info and plugin info passes
        /// deadlinecommand's checks; the warnings name the job info keys that it does not use.
        /// </summary>
        public Task<(string, List<string>, List<string>)> PostSubmissionJobsAsync( string submissionId, List<SubmissionJob> jobs )
        {
            JobSubmission submission = GetCreated( submissionId );
            List<string> warnings = new List<string>();
            List<(Job Job, List<Jobs.Task> Tasks)> created = jobs.Select( j =>
            {
                Dictionary<string, string> info = new Dictionary<string, string>( j.Info ?? new Dictionary<string, string>() );
                info.TryAdd( "UserName", submission.Username ?? "" );
                warnings.AddRange( info.Keys.Except( Submit.JobInfoKeys.Append( "Plugin" ).Append( "Frames" ) ).Select( k => "The job info key \"" + k + "\" is not used." ) );
                try
                {
                    Job job = Submit.CreateJob( info, j.Plugin ?? new Dictionary<string, string>(), ( j.AuxiliaryFileNames ?? new List<string>() ).ToArray() );
                    job.Status = JobStatus.Suspended;
                    job.Unsubmitted = true;
                    return (job, Submit.CreateTasks( job ));
                }
                catch( DeadlineSubmissionException e )
                {
                    throw new RequestValidationException( e.Message );
                }
            } ).ToList();

            foreach( (Job job, List<Jobs.Task> tasks) in created )
            {
                m_dataController.JobStorage.AddJob( job, tasks );
                submission.JobIds.Add( job.ID );
            }
            Submissions.Save( submissionId, submission );
            return Task.FromResult( (submissionId, warnings, created.Select( c => c.Job.ID ).ToList()) );
        }

        /// <summary>
        /// Empty when the job belongs to the submission and it still takes files; else why not.
        /// </summary>
        public Task<string> ValidateSubmissionAndJob( string submissionId, string jobId )
        {
            JobSubmission submission = Submissions.Get( submissionId );
            return Task.FromResult( submission?.State != JobSubmissionState.Created ? "There is no submission " + submissionId + " that takes files.\n"
                : submission.JobIds.Contains( jobId ) ? "" : "Submission " + submissionId + " has no job " + jobId + ".\n" );
        }

        public Task<SubmissionsPage> GetSubmissionsPageAsync( GetSubmissionFilters filters )
        {
            List<JobSubmission> page = PaginationToken.GetPage( Submissions.GetAll().Where( s => Listed( filters, GetSubmissionFilters.SubmissionIdKey, s.SubmissionID )
                && Listed( filters, GetSubmissionFilters.StateKey, s.State.ToString() ) ), s => s.SubmissionID, filters.LastId, filters.MaxRecords, out bool hasMore );
            return Task.FromResult( new SubmissionsPage { Results = page, HasMoreItems = hasMore } );
        }

        /// <summary>
        /// Queues the submission's jobs; returns their ids.
        /// </summary>
        public Task<List<string>> StartJobSubmissionAsync( string submissionId )
        {
            JobSubmission submission = SetState( submissionId, JobSubmissionState.Started );
            foreach( Job job in submission.JobIds.Select( id => m_dataController.JobStorage.GetJob( id ) ) )
            {
                job.Status = JobStatus.Active;
                job.Unsubmitted = false;
                job.SubmitDateTime = DateTime.Now;
                m_dataController.JobStorage.SaveJob( job );
            }
            return Task.FromResult( submission.JobIds );
        }

        /// <summary>
        /// Deletes the submission's jobs.
        /// </summary>
        public Task CancelJobSubmissionAsync( string submissionId )
        {
            m_dataController.JobStorage.DeleteJobs( SetState( submissionId, JobSubmissionState.Cancelled ).JobIds );
            return Task.CompletedTask;
        }

        private JobSubmission SetState( string submissionId, JobSubmissionState state )
        {
            JobSubmission submission = GetCreated( submissionId );
            submission.State = state;
            Submissions.Save( submissionId, submission );
            return submission;
        }

        private JobSubmission GetCreated( string submissionId )
        {
            JobSubmission submission = Submissions.Get( submissionId ) ?? throw new RequestValidationException( "There is no submission " + submissionId + "." );
            return submission.State == JobSubmissionState.Created ? submission
                : throw new RequestValidationException( "Submission " + submissionId + " is " + submission.State.ToString().ToLowerInvariant() + " already." );
        }

        private static bool Listed( GetSubmissionFilters filters, string key, string value )
        {
            return filters.FilterDict == null || !filters.FilterDict.TryGetValue( key, out List<string> values ) || values.Contains( value, StringComparer.OrdinalIgnoreCase );
        }
    }
}
