using System.Collections.Generic;
using System.Linq;

using Deadline.Jobs;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The jobs and their tasks.
    /// </summary>
    public class JobStorage
    {
        private readonly MongoGenericStorage<Job> m_jobs;
        private readonly MongoGenericStorage<Task> m_tasks;

        public JobStorage( MongoDatabase database )
        {
            m_jobs = new MongoGenericStorage<Job>( database, "Jobs" );
            m_tasks = new MongoGenericStorage<Task>( database, "Tasks" );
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
