using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Controllers.Interfaces;
using Deadline.Jobs;
using Deadline.Reports;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The jobs and their tasks.
    /// </summary>
    public partial class JobStorage : IJobQueueController
    {
        private readonly MongoGenericStorage<Job> m_jobs;
        private readonly MongoGenericStorage<Task> m_tasks;
        private readonly MongoGenericStorage<Report> m_reports;
        private readonly CollectionAutoUpdater<Job> m_jobUpdates;
        private readonly CollectionAutoUpdater<Task> m_taskUpdates;

        public JobStorage( MongoDatabase database, RepositoryStorage repository )
        {
            m_database = database;
            m_repository = repository;
            m_jobUpdates = new CollectionAutoUpdater<Job>( database, "Jobs" );
            m_taskUpdates = new CollectionAutoUpdater<Task>( database, "Tasks" );
            m_jobs = new MongoGenericStorage<Job>( database, "Jobs" );
            m_tasks = new MongoGenericStorage<Task>( database, "Tasks" );
            m_reports = new MongoGenericStorage<Report>( database, "Reports" );
        }

        public event AutoUpdateEventHandler<Job> AutoUpdateEvent
        {
            add { m_jobUpdates.Updated += value; }
            remove { m_jobUpdates.Updated -= value; }
        }

        public event AutoUpdateEventHandler<Task> TaskAutoUpdateEvent
        {
            add { m_taskUpdates.Updated += value; }
            remove { m_taskUpdates.Updated -= value; }
        }

        /// <summary>
        /// Starts following the jobs and tasks (see CollectionAutoUpdater.Start).
        /// </summary>
        public void StartAutoUpdating( bool useUpdateTimeout = true )
        {
            m_jobUpdates.Start( useUpdateTimeout );
            m_taskUpdates.Start( useUpdateTimeout );
        }

        /// <summary>
        /// Brings the followers of the jobs and tasks up to date now.
        /// </summary>
        public void FlushCache()
        {
            m_jobUpdates.Flush();
            m_taskUpdates.Flush();
        }

        /// <summary>
        /// Saves a new job with its tasks.
        /// </summary>
        public void AddJob( Job job, IEnumerable<Task> tasks )
        {
            foreach( Task task in tasks )
            {
                m_tasks.Save( task.ID, task );
            }
            SaveJob( job );
        }

        /// <summary>
        /// The job with that id, or null.
        /// </summary>
        public Job GetJob( string id, bool invalidateCache = true )
        {
            return m_jobs.Get( id );
        }

        public void SaveJob( Job job )
        {
            job.LastWriteTime = DateTime.Now;
            m_jobs.Save( job.ID, job );
        }

        public void SaveTask( Task task )
        {
            m_tasks.Save( task.ID, task );
        }

        /// <summary>
        /// Stores a log or error report; an error report counts in its job's error reports.
        /// </summary>
        public void AddReport( Report report )
        {
            report.ID = report.JobID + "_" + report.TaskID + "_" + report.DateTime.Ticks;
            m_reports.Save( report.ID, report );
            Job job = report.Type == ReportType.ErrorReport ? GetJob( report.JobID ) : null;
            if( job != null )
            {
                job.ErrorReports++;
                SaveJob( job );
            }
        }

        /// <summary>
        /// The job's reports, oldest first.
        /// </summary>
        public Report[] GetJobReports( string jobId )
        {
            return m_reports.GetAll().Where( r => r.JobID == jobId ).OrderBy( r => r.DateTime ).ToArray();
        }

        public Job[] GetJobs()
        {
            return m_jobs.GetAll().ToArray();
        }

        /// <summary>
        /// The job's tasks in task order.
        /// </summary>
        public Task[] GetJobTasks( string jobId )
        {
            return m_tasks.GetAll().Where( t => t.JobID == jobId ).OrderBy( t => t.TaskID ).ToArray();
        }
    }
}
