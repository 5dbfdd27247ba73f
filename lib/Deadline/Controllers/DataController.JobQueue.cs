using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Configuration;
using Deadline.Jobs;
using Deadline.LimitGroups;
using Deadline.RepositorySettingsExporters;
using Deadline.Scheduling;
using Deadline.Slaves;

namespace Deadline.Controllers
{
    public partial class DataController
    {
        public RepositorySettingsExporter RepositorySettingsExporter => new RepositorySettingsExporter( this );

        /// <summary>
        /// Takes the worker's next tasks as it takes them itself (TakeNextTask), of the jobs that the parameters allow,
        /// the preferred job first: one task, then more of its job while the worker has room and the job's concurrent
        /// tasks allow.
        /// </summary>
        public TaskAssignmentOutput AssignTasks( TaskAssignmentParameters parameters, DeadlineNetworkSettings settings, SlaveSettings slaveSettings, Action<LogLevel, string> logger )
        {
            string name = slaveSettings.Name;
            TaskAssignmentOutput output = new TaskAssignmentOutput { UpdatedLimitStubs = new Dictionary<string, LimitGroupStub>( parameters.LimitStubs ) };
            Func<Job, bool> allowed = j => !parameters.ExcludeJobs.Contains( j.ID ) && ( !parameters.PreferredJobOnly || j.ID == parameters.PreferredJob );
            Task task = TakeNextTask( slaveSettings, out Job job, j => j.ID == parameters.PreferredJob && allowed( j ), parameters.ExcludeLimits )
                ?? TakeNextTask( slaveSettings, out job, allowed, parameters.ExcludeLimits );
            if( task == null )
            {
                logger( LogLevel.Info, "No task for worker " + name + "." );
                return output;
            }
            if( job.MachineLimit > 0 )
            {
                output.UpdatedLimitStubs[job.ID] = LimitGroupStorage.CheckoutStub( job.ID, name, 1 );
            }

            output.AssignedJob = job;
            output.AssignedTasks.Add( task );
            while( output.AssignedTasks.Count < Math.Min( parameters.TaskCount - parameters.CurrentTaskCount, job.JobConcurrentTasks )
                && ( task = JobStorage.TakeNextTask( slaveSettings, out _, j => j.ID == job.ID ) ) != null )
            {
                output.AssignedTasks.Add( task );
            }
            logger( LogLevel.Info, "Worker " + name + " renders task(s) " + string.Join( ",", output.AssignedTasks.Select( t => t.TaskID ) ) + " of job " + job.ID + "." );
            return output;
        }

        /// <summary>
        /// Takes the worker's next task (JobStorage.TakeNextTask) of the jobs that allowed accepts, the one rule by which
        /// every worker takes its tasks. A job with a machine limit gives a task only with a stub of its job-specific
        /// limit group (named after the job) for the worker, which holds it until it returns it; once that limit is
        /// reached, the job gives no task. Null (and no job) when no task waits.
        /// </summary>
        public Task TakeNextTask( SlaveSettings slaveSettings, out Job job, Func<Job, bool> allowed = null, HashSet<string> excludeLimits = null )
        {
            string name = slaveSettings.Name;
            Task task = JobStorage.TakeNextTask( slaveSettings, out job, j => ( allowed == null || allowed( j ) ) && HasLimitLeft( j, name, excludeLimits ) );
            if( task != null && job.MachineLimit > 0 && LimitGroupStorage.CheckoutStub( job.ID, name, 1 ) == null )
            {
                JobStorage.ChangeTaskStatus( job.ID, task.TaskID, TaskStatus.Queued, "" );
                task = null;
                job = null;
            }
            return task;
        }

        /// <summary>
        /// Whether the worker may take a task of the job: it has no machine limit, or its job-specific limit group
        /// (made at the first call) is not excluded and has room, or a stub of the worker's already.
        /// </summary>
        private bool HasLimitLeft( Job job, string slaveName, HashSet<string> excludeLimits )
        {
            if( job.MachineLimit <= 0 )
            {
                return true;
            }
            LimitGroup group = LimitGroupStorage.GetLimitGroup( job.ID );
            if( group == null )
            {
                LimitGroupStorage.SaveLimitGroup( group = new LimitGroup { Name = job.ID, Type = LimitGroupType.JobSpecific, Limit = job.MachineLimit } );
            }
            return excludeLimits?.Contains( job.ID ) != true && ( group.InUse < group.Limit || group.Stubs.Any( s => s.HolderName == slaveName ) );
        }
    }
}
