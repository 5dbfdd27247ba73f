using System;
using System.Collections.Generic;

using Deadline.Jobs;
using Deadline.LimitGroups;
using FranticX.Diagnostics;

namespace Deadline.Scheduling
{
    /// <summary>
    /// What a worker asks for when it asks for its next tasks (DataController.AssignTasks).
    /// </summary>
    public class TaskAssignmentParameters
    {
        public TaskAssignmentParameters( string slaveName, string machineName, int activeCpus, int taskCount, int currentTaskCount, string preferredJob,
            int gpuIndex, bool preferredJobOnly, Dictionary<string, LimitGroupStub> limitStubs, IEnumerable<string> excludeJobs, IEnumerable<string> excludeLimits, bool isAwsInstance )
        {
            SlaveName = slaveName;
            MachineName = machineName;
            ActiveCpus = activeCpus;
            TaskCount = taskCount;
            CurrentTaskCount = currentTaskCount;
            PreferredJob = preferredJob;
            GpuIndex = gpuIndex;
            PreferredJobOnly = preferredJobOnly;
            LimitStubs = limitStubs;
            ExcludeJobs = new HashSet<string>( excludeJobs ?? new string[0] );
            ExcludeLimits = new HashSet<string>( excludeLimits ?? new string[0] );
            IsAwsInstance = isAwsInstance;
        }

        public string SlaveName { get; }
        public string MachineName { get; }
        public int ActiveCpus { get; }

        /// <summary>
        /// How many tasks the worker renders at once, of which it renders CurrentTaskCount now.
        /// </summary>
        public int TaskCount { get; }
        public int CurrentTaskCount { get; }

        /// <summary>
        /// The job to take a task of first; with PreferredJobOnly, the only one.
        /// </summary>
        public string PreferredJob { get; }
        public int GpuIndex { get; }
        public bool PreferredJobOnly { get; }

        /// <summary>
        /// The limit group stubs that the worker holds, by group name.
        /// </summary>
        public Dictionary<string, LimitGroupStub> LimitStubs { get; }
        public HashSet<string> ExcludeJobs { get; }
        public HashSet<string> ExcludeLimits { get; }
        public bool IsAwsInstance { get; }
    }

    /// <summary>
    /// The tasks given to the worker (all of one job, marked Rendering on it), and the limit group stubs it holds then.
    /// </summary>
    public class TaskAssignmentOutput
    {
        public Job AssignedJob { get; set; }
        public List<Task> AssignedTasks { get; set; } = new List<Task>();
        public Dictionary<string, LimitGroupStub> UpdatedLimitStubs { get; set; }

        /// <summary>
        /// The applications whose licences the tasks use; nothing here meters them.
        /// </summary>
        public List<string> MeteredApplications { get; set; } = new List<string>();
    }

    public class DeadlineLockAcquisitionTimeoutException : Exception
    {
    }

    public class DeadlineTaskSelectionTimeoutException : Exception
    {
    }

    public enum LogLevel
    {
        Verbose,
        Info,
        Warning,
        Error
    }

    public static class LoggingFunctions
    {
        public static readonly Action<LogLevel, string> VerboseLogger = ( level, message ) => Trace2.WriteLine( level + ": " + message );

        /// <summary>
        /// Logs warnings and errors only.
        /// </summary>
        public static readonly Action<LogLevel, string> QuietLogger = ( level, message ) =>
        {
            if( level >= LogLevel.Warning )
            {
                VerboseLogger( level, message );
            }
        };
    }
}
