using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Deadline.Events;
using Deadline.Jobs;
using Deadline.Reports;
using Deadline.StorageDB;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// A job's life after submission: its status from its tasks' statuses, its deletion (the deleted jobs are kept
    /// apart until purged), reports, history, event queue entries and bad-worker list.
    /// </summary>
    public partial class JobStorage
    {
        private readonly MongoDatabase m_database;
        private readonly RepositoryStorage m_repository;

        private MongoGenericStorage<Job> DeletedJobs => new MongoGenericStorage<Job>( m_database, "DeletedJobs" );

        private HistoryStorage History => new HistoryStorage( m_database, "JobHistory" );

        private MongoGenericStorage<JobEventQueueEntry> EventQueue => new MongoGenericStorage<JobEventQueueEntry>( m_database, "JobEventQueue" );

        /// <summary>
        /// The task, or null.
        /// </summary>
        public Task GetTask( string jobId, int taskId )
        {
            return m_tasks.Get( jobId + "_" + taskId );
        }

        /// <summary>
        /// Counts the job's completed tasks; once none is queued, rendering or suspended, the job is completed, or
        /// failed when one of its tasks failed. A finished job with a task requeued is active again; one whose
        /// unfinished tasks are all suspended is suspended. Returns the job's status (Unknown when there is none).
        /// </summary>
        public JobStatus UpdateJobProgress( string jobId )
        {
            Job job = GetJob( jobId );
            if( job == null )
            {
                return JobStatus.Unknown;
            }
            Task[] tasks = GetJobTasks( jobId );
            Task[] unfinished = tasks.Where( t => t.Status != TaskStatus.Completed && t.Status != TaskStatus.Failed ).ToArray();
            job.CompletedChunks = tasks.Count( t => t.Status == TaskStatus.Completed );
            if( unfinished.Length == 0 )
            {
                job.Status = tasks.Any( t => t.Status == TaskStatus.Failed ) ? JobStatus.Failed : JobStatus.Completed;
                job.CompletedDateTime = DateTime.Now;
            }
            else if( unfinished.All( t => t.Status == TaskStatus.Suspended ) )
            {
                job.Status = JobStatus.Suspended;
            }
            else if( job.Status == JobStatus.Completed || job.Status == JobStatus.Failed )
            {
                job.Status = JobStatus.Active;
                job.CompletedDateTime = DateTime.MinValue;
            }
            SaveJob( job );
            return job.Status;
        }

        /// <summary>
        /// Puts the task in the status (a requeued or suspended task forgets its worker and times; a rendering,
        /// completed or failed one is the named worker's, or stays its worker's when none is named) and returns the
        /// job's resulting status.
        /// </summary>
        public JobStatus ChangeTaskStatus( string jobId, int taskId, TaskStatus status, string slaveName )
        {
            Task task = GetTask( jobId, taskId );
            if( task != null )
            {
                task.Status = status;
                task.SlaveName = string.IsNullOrEmpty( slaveName ) ? task.SlaveName : slaveName;
                if( status == TaskStatus.Rendering )
                {
                    task.StartDateTime = DateTime.Now;
                }
                else if( status == TaskStatus.Completed || status == TaskStatus.Failed )
                {
                    task.CompletedDateTime = DateTime.Now;
                    task.Errors += status == TaskStatus.Failed ? 1 : 0;
                }
                else
                {
                    task.SlaveName = "";
                    task.StartDateTime = task.CompletedDateTime = DateTime.MinValue;
                    task.Progress = 0;
                }
                SaveTask( task );
            }
            return UpdateJobProgress( jobId );
        }

        /// <summary>
        /// Saves the tasks and returns their job's resulting status.
        /// </summary>
        public JobStatus SaveTasks( string jobId, IEnumerable<Task> tasks )
        {
            foreach( Task task in tasks ?? new Task[0] )
            {
                task.JobID = jobId;
                SaveTask( task );
            }
            return UpdateJobProgress( jobId );
        }

        public void DeleteTasks( string jobId )
        {
            foreach( Task task in GetJobTasks( jobId ) )
            {
                m_tasks.Delete( task.ID );
            }
        }

        /// <summary>
        /// Moves the jobs to the deleted jobs; their tasks, reports and folder stay until they are purged. False
        /// when one of them was not there.
        /// </summary>
        public bool DeleteJobs( IEnumerable<string> jobIds )
        {
            return Move( m_jobs, DeletedJobs, jobIds );
        }

        /// <summary>
        /// Brings deleted jobs back to the job list.
        /// </summary>
        public bool UndeleteJobs( IEnumerable<string> jobIds )
        {
            return Move( DeletedJobs, m_jobs, jobIds );
        }

        private static bool Move( MongoGenericStorage<Job> from, MongoGenericStorage<Job> to, IEnumerable<string> jobIds )
        {
            bool all = true;
            foreach( string id in jobIds ?? new string[0] )
            {
                Job job = from.Get( id );
                all &= job != null;
                if( job != null )
                {
                    job.MarkedForPurge = false;
                    job.LastWriteTime = DateTime.Now;
                    to.Save( id, job );
                    from.Delete( id );
                }
            }
            return all;
        }

        public Job[] GetDeletedJobs()
        {
            return DeletedJobs.GetAll().ToArray();
        }

        /// <summary>
        /// Marks a deleted job for purge; false when no deleted job has that id.
        /// </summary>
        public bool MarkDeletedJobForPurge( string jobId )
        {
            MongoGenericStorage<Job> deleted = DeletedJobs;
            Job job = deleted.Get( jobId ?? "" );
            if( job != null )
            {
                job.MarkedForPurge = true;
                deleted.Save( jobId, job );
            }
            return job != null;
        }

        /// <summary>
        /// Removes deleted jobs for good, with their tasks, reports, history, event queue entries and auxiliary
        /// folder: those given, or, when none are given, those marked for purge. Returns how many were purged.
        /// </summary>
        public int PurgeDeletedJobs( string[] jobIds = null )
        {
            MongoGenericStorage<Job> deleted = DeletedJobs;
            Job[] jobs = deleted.GetAll().Where( j => jobIds == null ? j.MarkedForPurge : jobIds.Contains( j.ID ) ).ToArray();
            foreach( Job job in jobs )
            {
                DeleteTasks( job.ID );
                DeleteReports( r => r.JobID == job.ID, int.MaxValue );
                History.Delete( job.ID );
                DeleteJobEventQueueEntries( EventQueue.GetAll().Where( e => e.JobID == job.ID ) );
                DeleteAuxiliaryFolder( job.ID, null );
                deleted.Delete( job.ID );
            }
            return jobs.Length;
        }

        /// <summary>
        /// Deletes the job's auxiliary folder (under the alternative folder when one is given); false when there
        /// was none.
        /// </summary>
        public bool DeleteAuxiliaryFolder( string jobId, string alternativePath )
        {
            string folder = string.IsNullOrEmpty( alternativePath ) ? m_repository.GetJobAuxiliaryFolder( jobId ) : Path.Combine( alternativePath, jobId );
            if( !Directory.Exists( folder ) )
            {
                return false;
            }
            Directory.Delete( folder, true );
            return true;
        }

        /// <summary>
        /// Deletes up to maximum auxiliary folders whose job is neither in the job list nor deleted; returns their
        /// ids.
        /// </summary>
        public string[] PurgeOldJobAuxiliaryFolders( int maximum )
        {
            string root = Path.Combine( m_repository.Root, StorageFolders.s_jobsFolder );
            HashSet<string> known = new HashSet<string>( GetJobs().Concat( GetDeletedJobs() ).Select( j => j.ID ) );
            string[] old = ( Directory.Exists( root ) ? Directory.GetDirectories( root ) : new string[0] )
                .Select( Path.GetFileName ).Where( id => !known.Contains( id ) ).Take( maximum ).ToArray();
            Array.ForEach( old, id => DeleteAuxiliaryFolder( id, null ) );
            return old;
        }

        /// <summary>
        /// Replaces a stored report (one without an id is added).
        /// </summary>
        public void SaveReport( Report report )
        {
            if( string.IsNullOrEmpty( report.ID ) )
            {
                AddReport( report );
            }
            else
            {
                m_reports.Save( report.ID, report );
            }
        }

        /// <summary>
        /// The stored text of the report; the text it carries when it is not stored.
        /// </summary>
        public string GetReportLog( Report report )
        {
            return m_reports.Get( report.ID ?? "" )?.Text ?? report.Text;
        }

        /// <summary>
        /// Deletes up to maximum reports that match; returns how many.
        /// </summary>
        public int DeleteReports( Func<Report, bool> match, int maximum )
        {
            Report[] reports = m_reports.GetAll().Where( match ).Take( maximum ).ToArray();
            Array.ForEach( reports, r => m_reports.Delete( r.ID ) );
            return reports.Length;
        }

        /// <summary>
        /// The ids of the jobs that have reports.
        /// </summary>
        public string[] GetReportJobIds()
        {
            return m_reports.GetAll().Select( r => r.JobID ).Distinct().ToArray();
        }

        /// <summary>
        /// Adds the entries to the job's history (or replaces it with them), keeping the newest maxEntries when that
        /// is positive.
        /// </summary>
        public void AddJobHistoryEntries( string jobId, HistoryEntry[] entries, int maxEntries, bool replace )
        {
            HistoryStorage history = History;
            if( replace )
            {
                history.Delete( jobId );
            }
            history.AddHistoryEntries( jobId, entries ?? new HistoryEntry[0], maxEntries );
        }

        public void AddJobEventQueueEntries( IEnumerable<JobEventQueueEntry> entries )
        {
            MongoGenericStorage<JobEventQueueEntry> queue = EventQueue;
            foreach( JobEventQueueEntry entry in entries ?? new JobEventQueueEntry[0] )
            {
                entry.ID = string.IsNullOrEmpty( entry.ID ) ? Guid.NewGuid().ToString( "N" ) : entry.ID;
                queue.Save( entry.ID, entry );
            }
        }

        /// <summary>
        /// The oldest entries, up to maximum (every one when maximum is not positive).
        /// </summary>
        public JobEventQueueEntry[] GetNextJobEventQueueEntries( int maximum )
        {
            return EventQueue.GetAll().OrderBy( e => e.DateTime ).Take( maximum > 0 ? maximum : int.MaxValue ).ToArray();
        }

        public void DeleteJobEventQueueEntries( IEnumerable<JobEventQueueEntry> entries )
        {
            MongoGenericStorage<JobEventQueueEntry> queue = EventQueue;
            foreach( JobEventQueueEntry entry in entries ?? new JobEventQueueEntry[0] )
            {
                queue.Delete( entry.ID );
            }
        }

        /// <summary>
        /// Adds the workers to the job's bad-worker list, or removes them; false when there is no such job.
        /// </summary>
        public bool SetBadSlaves( string jobId, string[] slaveNames, bool add )
        {
            Job job = GetJob( jobId ?? "" );
            if( job != null )
            {
                slaveNames ??= new string[0];
                job.BadSlaves = add ? job.BadSlaves.Union( slaveNames, StringComparer.OrdinalIgnoreCase ).ToArray()
                    : job.BadSlaves.Except( slaveNames, StringComparer.OrdinalIgnoreCase ).ToArray();
                SaveJob( job );
            }
            return job != null;
        }
    }
}
