using System;
using System.Collections.Generic;

using Deadline.Jobs;
using Deadline.LimitGroups;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.JobQueue;

namespace Deadline.RemoteConnectionServer.SerializationModel.JobQueue
{
    /// <summary>
    /// A worker's call for its next tasks (POST /rcs/v1/assigntask).
    /// </summary>
    public class AssignTaskRequest : IValidatable
    {
        public string NodeId { get; set; }

        /// <summary>
        /// The resources that the worker holds: the limit group stubs it took.
        /// </summary>
        public List<JobResource> AvailableResources { get; set; } = new List<JobResource>();
        /// <summary>
        /// A body that leaves TaskCount out asks for one task.
        /// </summary>
        public int TaskCount { get; set; } = 1;
        public int CurrentTaskCount { get; set; }
        public string PreferredJob { get; set; }
        public bool PreferredJobOnly { get; set; }
        public List<string> ExcludeJobs { get; set; }
        public List<string> ExcludeLimits { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // Only NodeId is checked. TaskCount, the resource list and the exclusions are taken as
            // sent.
            if( string.IsNullOrEmpty( NodeId ) )
            {
                validationResults.Add( "NodeId names the worker and is required." );
            }
        }
    }

    public class AssignTaskResponse
    {
        public string JobID { get; set; }
        public List<AssignedTask> Tasks { get; set; }
        public List<JobResource> AllocatedResources { get; set; }
        public List<JobResource> RequiredResources { get; set; }
    }

    public class AssignedTask
    {
        public int TaskID { get; set; }
        public string Frames { get; set; }

        public static AssignedTask FromTask( Task task )
        {
            return new AssignedTask { TaskID = task.TaskID, Frames = task.Frames };
        }
    }

    public enum JobResourceType
    {
        Unknown,
        Limit,
        Application
    }

    /// <summary>
    /// Count units of a limit group, or of an application's licences, by name.
    /// </summary>
    public class JobResource
    {
        public JobResource()
        {
        }

        public JobResource( JobResourceType type, string name, int count )
        {
            // Type is kept as a string, so a type this enum lacks still deserializes.
            // ParseResourceType maps such a type to Unknown.
            Type = type.ToString();
            Name = name;
            Count = count;
        }

        public string Type { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Unknown for a type that this version does not know.
        /// </summary>
        public JobResourceType ParseResourceType()
        {
            // Parsing ignores case, so "limit" gives Limit. A numeric string such as "1" parses
            // too.
            return Enum.TryParse( Type, true, out JobResourceType type ) ? type : JobResourceType.Unknown;
        }
    }
}

namespace Deadline.RemoteConnectionServer.SerializationModel.Mappers
{
    public static class LimitResources
    {
        public static LimitGroupStub ResourceToLimitStub( JobResource resource )
        {
            // Type is not checked, so any resource becomes a limit stub by name and count.
            return new LimitGroupStub { LimitGroupName = resource.Name, LimitUse = resource.Count };
        }

        public static JobResource ResourceFromLimitStub( LimitGroupStub stub )
        {
            return new JobResource( JobResourceType.Limit, stub.LimitGroupName, stub.LimitUse );
        }
    }
}
