using System;
using System.Linq;

using Deadline.Jobs;
using Deadline.Slaves;

namespace Deadline.Controllers
{
    public partial class JobStorage
    {
        /// <summary>
        /// Takes the next task for the named worker: the first queued task of the highest-priority active job (earlier
        /// submissions first) whose pool and group are "none" or listed in the worker's settings. The task is marked
        /// Rendering on that worker in the same find-and-modify step, so no other worker takes it. Null (and no job)
        /// when none waits.
        /// </summary>
        public Task TakeNextTask( SlaveSettings settings, out Job job )
        {
            Job[] jobs = GetJobs()
                .Where( j => j.Status == JobStatus.Active && IsListed( j.JobPool, settings.Pools ) && IsListed( j.JobGroup, settings.Groups ) )
                .OrderByDescending( j => j.Priority ).ThenBy( j => j.SubmitDateTime ).ToArray();
            Task task = m_tasks.FindAndModify( t => t.Status == TaskStatus.Queued && jobs.Any( j => j.ID == t.JobID ),
                t => (Array.FindIndex( jobs, j => j.ID == t.JobID ), t.TaskID), t =>
                {
                    t.Status = TaskStatus.Rendering;
                    t.SlaveName = settings.Name;
                    t.StartDateTime = DateTime.Now;
                } );
            job = task == null ? null : GetJob( task.JobID );
            return task;
        }

        private static bool IsListed( string name, string[] names )
        {
            return string.IsNullOrEmpty( name ) || string.Equals( name, "none", StringComparison.OrdinalIgnoreCase )
                || names.Contains( name, StringComparer.OrdinalIgnoreCase );
        }
    }
}
