using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Deadline.Controllers;
using Deadline.Events;
using Deadline.Jobs;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.ProxyServer.API.ServiceModels.JobModels;
using Deadline.ProxyServer.API.ServiceModels.TaskModel;
using Deadline.Reports;
using Deadline.StorageDB;
using Deadline.StorageDB.InternalClasses;
using Newtonsoft.Json;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// The jobs, their tasks, reports, history and event queue (/db/jobs, /fs/job, /fs/slave).
    /// </summary>
    public partial class ProxyWebService
    {
        private static JobStorage Jobs => DataController.JobStorage;

        public Job GetJob( string jobID, string fields, bool invalidateCache )
        {
            // A null id becomes an empty string so the storage never gets a null key.
            return Jobs.GetJob( jobID ?? "" );
        }

        public DataBatch<Job> GetJobs( string[] jobIds, string fields, bool invalidateCache, string transactionID )
        {
            // Ids with no stored job are dropped, so the batch can be shorter than the request;
            // the rest keep the request's order.
            return Batch( ( jobIds ?? new string[0] ).Select( id => Jobs.GetJob( id ) ).Where( j => j != null ), transactionID );
        }

        public DataBatch<string> GetJobIds( bool invalidateCache, string transactionID )
        {
            return Batch( Jobs.GetJobs().Select( j => j.ID ), transactionID );
        }

        public bool JobExists( string jobID )
        {
            return Jobs.GetJob( jobID ?? "" ) != null;
        }

        public DataBatch<Job> GetJobsInState( JobStatus[] statuses, string fields, string transactionID )
        {
            // With null statuses the comparison is never true, so no jobs come back.
            return Batch( Jobs.GetJobs().Where( j => statuses?.Contains( j.Status ) == true ), transactionID );
        }

        /// <summary>
        /// The jobs saved and deleted since the model's time, and the time to ask from next.
        /// </summary>
        public ModifiedJobsModel GetModifiedJobs( ModifiedJobsModel data, bool invalidateCache, string transactionID )
        {
            // A null model asks from DateTime.MinValue, so every job and every deleted job is
            // returned.
            DateTime since = data?.Since ?? DateTime.MinValue;
            // The initializer sets Since before the two queries run, so a job written during the
            // scan is sent again next time rather than missed. The comparisons are strict, so a
            // write at exactly the old time is left out.
            return new ModifiedJobsModel
            {
                Since = DateTime.Now,
                Jobs = Jobs.GetJobs().Where( j => j.LastWriteTime > since ).ToArray(),
                DeletedJobIDs = Jobs.GetDeletedJobs().Where( j => j.LastWriteTime > since ).Select( j => j.ID ).ToArray(),
            };
        }

        public Internal_JobChooserStub GetJobChooserStub( string jobID )
        {
            Job job = Jobs.GetJob( jobID ?? "" );
            // Null when the job is not stored; the queued count is read only for a found job.
            return job == null ? null : new Internal_JobChooserStub( job, QueuedTaskCount( job.ID ) );
        }

        private int QueuedTaskCount( string jobID )
        {
            return GetTaskStatusCount( jobID, TaskStatus.Queued, true );
        }

        public Job[] SaveJobs( Job[] jobs )
        {
            // Saves one job at a time: if a save throws, the jobs before it stay saved. The array
            // comes back as given, null included.
            Array.ForEach( jobs ?? new Job[0], Jobs.SaveJob );
            return jobs;
        }

        /// <summary>
        /// Runs the change on the stored job of the same id and saves it; false when there is none.
        /// </summary>
        private static bool UpdateJob( string jobID, Action<Job> change )
        {
            // The change runs on the stored job, so only the fields the caller's lambda sets are
            // taken from the request.
            Job job = Jobs.GetJob( jobID ?? "" );
            if( job != null )
            {
                change( job );
                Jobs.SaveJob( job );
            }
            return job != null;
        }

        /// <summary>
        /// Saves the job as given, when it is stored.
        /// </summary>
        public bool UpdateJobProperties( Job job )
        {
            // Unlike UpdateJob, the caller's whole job replaces the stored one, but only when a
            // job with that id is already stored.
            bool exists = JobExists( job?.ID );
            if( exists )
            {
                Jobs.SaveJob( job );
            }
            return exists;
        }

        public bool UpdateJobSubmissionDate( Job job )
        {
            // Only the submission date is copied onto the stored job.
            return UpdateJob( job?.ID, stored => stored.SubmitDateTime = job.SubmitDateTime );
        }

        public DataBatch<string> GetUnsubmittedJobIds( string transactionID )
        {
            return Batch( Jobs.GetJobs().Where( j => j.Unsubmitted ).Select( j => j.ID ), transactionID );
        }

        public DataBatch<Job> GetUnsubmittedJobs( string transactionID )
        {
            return Batch( Jobs.GetJobs().Where( j => j.Unsubmitted ), transactionID );
        }

        public bool MarkJobAsSubmitted( Job job )
        {
            return UpdateJob( job?.ID, stored =>
            {
                stored.Unsubmitted = false;
                // The submit time is the server's local time at the moment of the call, not
                // anything the caller sent.
                stored.SubmitDateTime = DateTime.Now;
            } );
        }

        public bool UpdateMaintenanceJobFrames( JobUpdateModel data )
        {
            return UpdateJob( data?.JobID, job => job.JobFrames = data.Frames );
        }

        public bool UpdateTileJobFrame( Job job, int frame )
        {
            // The frame list becomes that single frame: 7 gives "7".
            return UpdateJob( job?.ID, stored => stored.JobFrames = frame.ToString() );
        }

        public bool UpdateJobOutput( JobUpdateModel data )
        {
            return UpdateJob( data?.JobID, job =>
            {
                job.OutputDirectories = data.OutputDirectories;
                job.OutputFileNames = data.OutputFileNames;
            } );
        }

        public bool UpdateJobTileOutput( JobUpdateModel data )
        {
            // Tile output is stored exactly like normal output.
            return UpdateJobOutput( data );
        }

        public bool AddAuxiliaryFile( string[] data, string jobID )
        {
            // Union keeps the existing names first and drops exact duplicates: {a, b} and {b, c}
            // give {a, b, c}. The comparison is case-sensitive.
            return UpdateJob( jobID, job => job.AuxiliarySubmissionFileNames = job.AuxiliarySubmissionFileNames.Union( data ?? new string[0] ).ToArray() );
        }

        public bool AddBadSlavesForJob( string[] slaveNames, string jobID )
        {
            return Jobs.SetBadSlaves( jobID, slaveNames, true );
        }

        public bool DeleteBadSlaveForJob( string[] slaveNames, string jobID )
        {
            return Jobs.SetBadSlaves( jobID, slaveNames, false );
        }

        /// <summary>
        /// Moves the jobs in one of the groups to the replacement ("none" when there is none).
        /// </summary>
        public bool PurgeGroupsFromJobs( string[] groups, string replacementGroup )
        {
            // An empty pool map, so only groups are renamed.
            Jobs.RenamePoolsAndGroups( new Dictionary<string, string>(), Replacements( groups, replacementGroup ) );
            return true;
        }

        /// <summary>
        /// Moves the jobs in one of the pools (as pool or secondary pool) to the replacement ("none" when there is
        /// none).
        /// </summary>
        public bool PurgePoolsFromJobs( string[] pools, string replacementPool )
        {
            // An empty group map, so only pools are renamed.
            Jobs.RenamePoolsAndGroups( Replacements( pools, replacementPool ), new Dictionary<string, string>() );
            return true;
        }

        private static Dictionary<string, string> Replacements( string[] names, string replacement )
        {
            // Distinct runs before ToDictionary because a repeated key would make ToDictionary
            // throw. Case is ignored, so "GPU" and "gpu" become one key and the first spelling is
            // kept. A null or empty replacement maps to "none".
            return ( names ?? new string[0] ).Distinct( StringComparer.OrdinalIgnoreCase )
                .ToDictionary( n => n, n => string.IsNullOrEmpty( replacement ) ? "none" : replacement, StringComparer.OrdinalIgnoreCase );
        }

        public Task GetTask( string jobId, string taskId, bool invalidateCache )
        {
            // A task id that is not an integer gives null instead of an exception.
            return int.TryParse( taskId, out int id ) ? Jobs.GetTask( jobId ?? "", id ) : null;
        }

        /// <summary>
        /// The worker's job queue, in the order it takes the jobs.
        /// </summary>
        public DataBatch<Internal_JobQueueEntry> GetJobQueueEntries( JobQueueEntryModel data, string transactionID )
        {
            return Batch( Jobs.GetJobQueue( DataController.SlaveStorage.GetSlaveSettings( data?.SlaveName ?? "" ) )
                .Select( j => new Internal_JobQueueEntry( j, QueuedTaskCount( j.ID ) ) ), transactionID );
        }

        /// <summary>
        /// Takes the worker's next task, as the worker itself does (DataController.TakeNextTask).
        /// </summary>
        public TaskDequeueModel DequeueNextTask( TaskDequeueModel data )
        {
            string slaveName = data?.SlaveName ?? "";
            // The job comes back through the out argument together with the task taken from it.
            Task task = DataController.TakeNextTask( DataController.SlaveStorage.GetSlaveSettings( slaveName ), out Job job );
            return new TaskDequeueModel { SlaveName = slaveName, Job = job, Task = task };
        }

        public DataBatch<Task> GetTasks( string jobID, string fields, bool invalidateCache, string transactionID )
        {
            return Batch( Jobs.GetJobTasks( jobID ), transactionID );
        }

        public DataBatch<Task> GetTasksByStatus( string jobID, TaskStatus status, bool invalidateCache, string transactionID )
        {
            return Batch( Jobs.GetJobTasks( jobID ).Where( t => t.Status == status ), transactionID );
        }

        public int GetTaskStatusCount( string jobID, TaskStatus status, bool invalidateCache )
        {
            return Jobs.GetJobTasks( jobID ).Count( t => t.Status == status );
        }

        public TaskStatusCountModel GetTaskStatusCounts( TaskStatusCountModel data, string jobID, bool invalidateCache )
        {
            Task[] tasks = Jobs.GetJobTasks( jobID );
            // With counts in the model, only those statuses are counted; with a null model or no
            // counts, every TaskStatus is. The task list is read once and reused for every status.
            TaskStatus[] statuses = data?.Counts.Count > 0 ? data.Counts.Keys.ToArray() : Enum.GetValues<TaskStatus>();
            return new TaskStatusCountModel { Counts = statuses.ToDictionary( s => s, s => tasks.Count( t => t.Status == s ) ) };
        }

        public JobStatus UpdateTasks( Task[] tasks, string jobID, bool autoUpdate, string currentDateTime )
        {
            return Jobs.SaveTasks( jobID, tasks );
        }

        public bool UpdateTaskProperties( Task[] tasks, string jobID )
        {
            // JobStatus.Unknown is the failure value, so any other status counts as success.
            return UpdateTasks( tasks, jobID, true, null ) != JobStatus.Unknown;
        }

        /// <summary>
        /// Saves the job (when the model has one) and its tasks; returns the job's resulting status.
        /// </summary>
        public JobStatus SaveJobTasks( JobTaskModel data )
        {
            if( data?.Job == null )
            {
                return JobStatus.Unknown;
            }
            Jobs.SaveJob( data.Job );
            // The job is saved before its tasks, and the tasks are saved under the id of the job
            // just saved.
            return Jobs.SaveTasks( data.Job.ID, data.Tasks );
        }

        /// <summary>
        /// Replaces the job's tasks with the model's.
        /// </summary>
        public bool ModifyJobScriptTasks( JobTaskModel data )
        {
            if( data?.Job == null )
            {
                return false;
            }
            // Old tasks are deleted first so none outside the model survive. TaskCount is then set
            // to the model's count: 10 stored tasks and 4 sent leave a count of 4.
            Jobs.DeleteTasks( data.Job.ID );
            data.Job.TaskCount = data.Tasks.Length;
            return SaveJobTasks( data ) != JobStatus.Unknown;
        }

        public bool DeleteTasks( string[] jobIds )
        {
            Array.ForEach( jobIds ?? new string[0], Jobs.DeleteTasks );
            return true;
        }

        public JobStatus ChangeTaskStatus( Task task, string jobID, TaskStatus status, string slaveName )
        {
            // A null task gives id -1, which is handed to the storage as is.
            return Jobs.ChangeTaskStatus( jobID ?? "", task?.TaskID ?? -1, status, slaveName );
        }

        /// <summary>
        /// Runs the change on the stored task that the model names and saves it; false when there is none.
        /// </summary>
        private static bool UpdateTask( TaskProgressModel data, Action<Task> change )
        {
            // A null model means no lookup, and false is returned.
            Task task = data == null ? null : Jobs.GetTask( data.JobID, data.TaskID );
            if( task != null )
            {
                change( task );
                Jobs.SaveTask( task );
            }
            return task != null;
        }

        public bool UpdateTaskProgress( TaskProgressModel data )
        {
            return UpdateTask( data, task => task.Progress = data.Progress );
        }

        public bool AppendTaskRenderInfo( TaskProgressModel data )
        {
            // RenderInfo is appended with no separator: "a" then "b" gives "ab".
            return UpdateTask( data, task => task.RenderInfo += data.RenderInfo );
        }

        public bool DeleteJobs( string[] jobIds )
        {
            return Jobs.DeleteJobs( jobIds );
        }

        public bool UndeleteJobs( Job[] jobs )
        {
            // Only the ids of the given jobs are used; the rest of each job is ignored.
            return Jobs.UndeleteJobs( jobs?.Select( j => j.ID ) );
        }

        public DataBatch<string> GetDeletedJobIDs( string transactionID )
        {
            return Batch( Jobs.GetDeletedJobs().Select( j => j.ID ), transactionID );
        }

        public DataBatch<Job> PostDeletedJobs( string[] jobIds, string fields, string transactionID )
        {
            // A null id list matches no deleted job.
            return Batch( Jobs.GetDeletedJobs().Where( j => jobIds?.Contains( j.ID ) == true ), transactionID );
        }

        public bool MarkDeletedJobForPurge( string jobID )
        {
            return Jobs.MarkDeletedJobForPurge( jobID );
        }

        /// <summary>
        /// The deleted jobs that are marked for purge.
        /// </summary>
        public DeletedJobsBatchModel GetDeletedJobsBatch()
        {
            return new DeletedJobsBatchModel { Jobs = Jobs.GetDeletedJobs().Where( j => j.MarkedForPurge ).ToArray() };
        }

        /// <summary>
        /// True when every job given was a deleted one and is purged.
        /// </summary>
        public bool PurgeDeletedJobs( string[] jobIds )
        {
            jobIds ??= new string[0];
            // True only if the purged count equals the number of ids: 3 ids with 2 purged gives
            // false, and so does a repeated id.
            return Jobs.PurgeDeletedJobs( jobIds ) == jobIds.Length;
        }

        public bool SetJobHistoryEntries( HistoryEntry[] entries, string jobId, int maxEntries )
        {
            // The trailing true is the only difference from AddJobHistoryEntries.
            Jobs.AddJobHistoryEntries( jobId, entries, maxEntries, true );
            return true;
        }

        public bool AddJobHistoryEntries( HistoryEntry[] entries, string jobId, int maxEntries )
        {
            Jobs.AddJobHistoryEntries( jobId, entries, maxEntries, false );
            return true;
        }

        public DataBatch<JobEventQueueEntry> GetNextJobEventQueueEntries( int maximum, string transactionID )
        {
            return Batch( Jobs.GetNextJobEventQueueEntries( maximum ), transactionID );
        }

        public bool AddJobEventQueueEntries( JobEventQueueEntry[] entries )
        {
            Jobs.AddJobEventQueueEntries( entries );
            return true;
        }

        public bool DeleteJobEventQueueEntries( JobEventQueueEntry[] entries )
        {
            Jobs.DeleteJobEventQueueEntries( entries );
            return true;
        }

        public bool AddJobReport( JobReportModel data )
        {
            if( data?.Report != null )
            {
                Jobs.AddReport( data.Report );
            }
            return data?.Report != null;
        }

        public bool AddExistingJobReport( JobReportModel data )
        {
            if( data?.Report != null )
            {
                Jobs.SaveReport( data.Report );
            }
            return data?.Report != null;
        }

        public bool UpdateRequeueReport( JobReportModelFs data )
        {
            return AddExistingJobReport( data );
        }

        public DataBatch<JobReportCollection> GetJobReportsList( string[] jobIds, string transactionID )
        {
            return Batch( ( jobIds ?? new string[0] ).Select( id => new JobReportCollection { ID = id, Reports = Jobs.GetJobReports( id ) } ), transactionID );
        }

        public DataBatch<string> GetJobReportsIds( string transactionID )
        {
            return Batch( Jobs.GetReportJobIds(), transactionID );
        }

        public bool DeleteJobReports( Report[] reports, string jobId )
        {
            string[] ids = ( reports ?? new Report[0] ).Select( r => r.ID ).ToArray();
            // The ids are collected once, before the predicate runs for every report; int.MaxValue
            // lifts the delete limit.
            Jobs.DeleteReports( r => r.JobID == jobId && ids.Contains( r.ID ), int.MaxValue );
            return true;
        }

        public bool DeleteJobReportsByType( string jobId, ReportType reportType )
        {
            Jobs.DeleteReports( r => r.JobID == jobId && r.Type == reportType, int.MaxValue );
            return true;
        }

        public bool DeleteJobReportCollections( string[] jobIds )
        {
            // A null id list matches no report, so nothing is deleted.
            Jobs.DeleteReports( r => jobIds?.Contains( r.JobID ) == true, int.MaxValue );
            return true;
        }

        /// <summary>
        /// Deletes up to maximum reports whose job is no longer in the job list; returns how many.
        /// </summary>
        public int PurgeDeletedJobReports( int maximum )
        {
            // The live ids are read once. Jobs in the deleted list are not in GetJobs, so their
            // reports count as orphaned here.
            string[] live = Jobs.GetJobs().Select( j => j.ID ).ToArray();
            return Jobs.DeleteReports( r => !live.Contains( r.JobID ), maximum );
        }

        public string GetJobReportLog( Report report )
        {
            return report == null ? null : Jobs.GetReportLog( report );
        }

        /// <summary>
        /// The stored text of the worker's report; the text it carries when it is not stored.
        /// </summary>
        public string GetSlaveReportLog( Report report )
        {
            // Looks the report up by id among the worker's stored reports; with no match, or no
            // stored text, the report's own text is returned.
            return report == null ? null : DataController.SlaveStorage.GetSlaveReports( report.SlaveName ?? "" ).Reports.FirstOrDefault( r => r.ID == report.ID )?.Text ?? report.Text;
        }

        /// <summary>
        /// The name a report's log is saved under: its id with ".log".
        /// </summary>
        public string GetJobReportLogFileName( Report report )
        {
            // A report with ID "abc" gives "abc.log"; worker reports use the same name.
            return report == null ? null : report.ID + ".log";
        }

        public string GetSlaveReportLogFileName( Report report )
        {
            return GetJobReportLogFileName( report );
        }

        public bool DeleteAuxiliaryJobFolder( string alternativePath, string jobID )
        {
            return Jobs.DeleteAuxiliaryFolder( jobID, alternativePath );
        }

        /// <summary>
        /// maximumEntries is a count; without one, every old folder goes.
        /// </summary>
        public JobAuxiliaryModel PurgeOldJobAuxiliaryFolders( string maximumEntries )
        {
            // "50" caps the purge at 50; a missing or non-numeric value means int.MaxValue.
            return new JobAuxiliaryModel { PurgedJobIDs = Jobs.PurgeOldJobAuxiliaryFolders( int.TryParse( maximumEntries, out int maximum ) ? maximum : int.MaxValue ) };
        }

        /// <summary>
        /// Writes each stored job into the repository's jobsArchived/&lt;id&gt;.zip: the job, its tasks and
        /// reports as JSON, and its auxiliary files.
        /// </summary>
        public JobStreamModel ArchiveJobs( Job[] jobs )
        {
            RepositoryStorage repository = DataController.RepositoryStorage;
            // CreateDirectory does nothing when the folder already exists and gives back its full
            // path either way.
            string folder = Directory.CreateDirectory( Path.Combine( repository.Root, StorageFolders.s_jobsArchivedFolder ) ).FullName;
            // Only jobs still stored are archived, and the stored copies are written rather than
            // the caller's.
            Job[] stored = ( jobs ?? new Job[0] ).Select( j => Jobs.GetJob( j.ID ) ).Where( j => j != null ).ToArray();
            foreach( Job job in stored )
            {
                string archive = Path.Combine( folder, job.ID + ".zip" );
                // ZipArchiveMode.Create will not open an existing file, so an older archive of the
                // job is removed first; File.Delete does not fail when none exists.
                File.Delete( archive );
                using( ZipArchive zip = ZipFile.Open( archive, ZipArchiveMode.Create ) )
                {
                    AddEntry( zip, "job.json", job );
                    AddEntry( zip, "tasks.json", Jobs.GetJobTasks( job.ID ) );
                    AddEntry( zip, "reports.json", Jobs.GetJobReports( job.ID ) );
                    foreach( string file in FranticX.IO.Directory2.GetFiles( repository.GetJobAuxiliaryFolder( job.ID ) ) )
                    {
                        // Entries are named by file name only, with no folder part.
                        zip.CreateEntryFromFile( file, Path.GetFileName( file ) );
                    }
                }
            }
            // The paths are relative to the repository root, one for each archived job.
            return new JobStreamModel { Archives = stored.Select( j => Path.Combine( StorageFolders.s_jobsArchivedFolder, j.ID + ".zip" ) ).ToArray() };
        }

        private static void AddEntry( ZipArchive zip, string name, object value )
        {
            // Disposing the writer closes the entry, which must happen before the next CreateEntry
            // because Create mode allows only one open entry at a time.
            using( StreamWriter writer = new StreamWriter( zip.CreateEntry( name ).Open() ) )
            {
                writer.Write( JsonConvert.SerializeObject( value, Formatting.Indented ) );
            }
        }
    }
}
