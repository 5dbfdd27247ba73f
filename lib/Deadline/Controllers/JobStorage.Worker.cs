using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Jobs;
using Deadline.Slaves;

namespace Deadline.Controllers
{
    public partial class JobStorage
    {
        /// <summary>
        /// Takes the next task for the named worker: the first queued task of the first job in its queue (GetJobQueue:
        /// highest priority, then earlier submissions first). The task is marked
        /// Rendering on that worker in the same find-and-modify step, so no other worker takes it. Null (and no job)
        /// when none waits. Only the jobs that allowed accepts count, when it is given.
        /// </summary>
        public Task TakeNextTask( SlaveSettings settings, out Job job, Func<Job, bool> allowed = null )
        {
            Dictionary<string, int> rank = GetJobQueue( settings ).Where( allowed ?? ( j => true ) ).Select( ( j, i ) => (j.ID, i) ).ToDictionary( r => r.ID, r => r.i );
            Task task = m_tasks.FindAndModify( t => t.Status == TaskStatus.Queued && rank.ContainsKey( t.JobID ), t => (rank[t.JobID], t.TaskID), t =>
            {
                t.Status = TaskStatus.Rendering;
                t.SlaveName = settings.Name;
                t.StartDateTime = DateTime.Now;
            } );
            job = task == null ? null : GetJob( task.JobID );
            return task;
        }

        /// <summary>
        /// The active, submitted jobs that the worker may render (pool and group "none" or listed in its settings, and
        /// the worker not on the job's bad-worker list), in the order it takes them.
        /// </summary>
        public Job[] GetJobQueue( SlaveSettings settings )
        {
            return GetJobs()
                .Where( j => j.Status == JobStatus.Active && IsListed( j.JobPool, settings.Pools ) && IsListed( j.JobGroup, settings.Groups )
                    && !j.BadSlaves.Contains( settings.Name, StringComparer.OrdinalIgnoreCase ) && !j.Unsubmitted )
                .OrderByDescending( j => j.Priority ).ThenBy( j => j.SubmitDateTime ).ToArray();
        }

        private static bool IsListed( string name, string[] names )
        {
            return string.IsNullOrEmpty( name ) || string.Equals( name, "none", StringComparison.OrdinalIgnoreCase )
                || names.Contains( name, StringComparer.OrdinalIgnoreCase );
        }
    }
}
