using System.Collections.Generic;
using System.Linq;

using Deadline.Controllers.Interfaces;
using Deadline.Jobs;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The jobs and their tasks.
    /// </summary>
    public class JobStorage : IJobQueueController
    {
        private readonly MongoGenericStorage<Job> m_jobs;
        private readonly MongoGenericStorage<Task> m_tasks;

        public JobStorage( MongoDatabase database )
        {
            m_jobUpdates = new CollectionAutoUpdater<Job>( database, "Jobs" );
            m_taskUpdates = new CollectionAutoUpdater<Task>( database, "Tasks" );
            m_jobs = new MongoGenericStorage<Job>( database, "Jobs" );
            m_tasks = new MongoGenericStorage<Task>( database, "Tasks" );
        }

        private readonly CollectionAutoUpdater<Job> m_jobUpdates;
        private readonly CollectionAutoUpdater<Task> m_taskUpdates;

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
            m_jobs.Save( job.ID, job );
        }

        /// <summary>
        /// The job with that id, or null.
        /// </summary>
        public Job GetJob( string id, bool invalidateCache = true )
        {
            return m_jobs.Get( id );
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
