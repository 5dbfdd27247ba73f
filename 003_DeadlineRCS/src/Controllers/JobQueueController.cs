using System;
using System.Collections.Generic;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

using Deadline;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Controllers.Interfaces;
using Deadline.IO;
using Deadline.LimitGroups;
using Deadline.RCS.Http;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.JobQueue;
using Deadline.RemoteConnectionServer.SerializationModel.Mappers;
using Deadline.Scheduling;
using Deadline.Slaves;
using FranticX.Diagnostics;


namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    public class JobQueueController : BaseController
    {
        /// <summary>
        /// Static, so one delegate per logging mode is shared by all requests and controller
        /// instances. The lazy assignment is unsynchronized, so concurrent first calls may each
        /// store a delegate; the last write wins.
        /// </summary>
        private static class Cache
        {
            public static Action<LogLevel, string> VerboseLogger;
            public static Action<LogLevel, string> QuietLogger;
        }

        /// <summary>
        /// Chooses between verbose and quiet logging from the EnableProxyServerVerboseLogging
        /// network setting passed in by AssignTask.
        /// </summary>
        private Action<LogLevel, string> GetLoggerFromSettings(bool verboseLogging)
        {
            if (verboseLogging)
            {
                //NOTE: Ideally we wouldn't cache anything here and instead just return a new LoggingTask
                //      but the native interface is specified with an Action argument, so better to cache.
                return Cache.VerboseLogger ?? (Cache.VerboseLogger = LoggingFunctions.VerboseLogger);
            }
            else
            {
                return Cache.QuietLogger ?? (Cache.QuietLogger = LoggingFunctions.QuietLogger);
            }
        }

        [Route("assigntask")]
        [HttpPost]
        public async Task<AssignTaskResponse> UpdateAsync([FromBody] AssignTaskRequest assignTaskRequest)
        {
            if (await IsValidRequestAsync(assignTaskRequest).ConfigureAwait(false) == false) return null;

            // Lock and task-selection timeouts are both written to HttpContext as a server-timeout
            // response, and null is returned because that handler supplies the response. Other
            // exceptions propagate.
            try
            {
                return AssignTask(assignTaskRequest);
            }
            catch (DeadlineLockAcquisitionTimeoutException ex)
            {
                await HttpExceptionHandler.HandleServerTimeoutExceptionResponseAsync(ex, HttpContext).ConfigureAwait(false);
                return null;
            }
            catch (DeadlineTaskSelectionTimeoutException ex)
            {
                await HttpExceptionHandler.HandleServerTimeoutExceptionResponseAsync(ex, HttpContext).ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// NonAction keeps this public method from becoming an endpoint; UpdateAsync is the HTTP
        /// route that calls it.
        /// </summary>
        [NonAction]
        public AssignTaskResponse AssignTask(AssignTaskRequest request)
        {
            string nodeId = request.NodeId;

            // This is a tad excessive because we are not checking the IP address, and we don't really look up the slave info
            // using the random ID we generate on the machine the first time it starts up, since that ID gets overwritten by
            // LaunchSlave and is never saved. We really don't need to store slave information either...
            var slaveSettings = DataController.SlaveStorage.GetSlaveSettings(nodeId, false);
            var slaveInfo = DataController.SlaveStorage.GetSlaveInfo(nodeId, false);
            var settings = DataController.SettingsStorage.GetRecentNetworkSettings();
            var taskParams = GetTaskAssignmentParameters(request, slaveSettings, slaveInfo);
            // The same settings object decides both the assignment and which logger is used.
            var output = DataController.AssignTasks(taskParams, settings, slaveSettings, GetLoggerFromSettings(settings.EnableProxyServerVerboseLogging));
            return GetSerializableTaskAssignmentOutput(output);
        }

        /// <summary>
        /// Produce a <see cref="TaskAssignmentParameters"/> instance for the given <paramref name="request"/> with the given <paramref name="slaveSettings"/>.
        /// </summary>
        /// <param name="request">Assignment request to use.</param>
        /// <param name="slaveSettings">The related worker-specific settings.</param>
        /// <param name="slaveInfo">The info related to the requesting worker.</param>
        private TaskAssignmentParameters GetTaskAssignmentParameters(AssignTaskRequest request, SlaveSettings slaveSettings, SlaveInfo slaveInfo)
        {
            // Keyed by resource name, so a repeated Limit name keeps the last stub parsed.
            var limitStubs = new Dictionary<string, LimitGroupStub>();

            foreach (var resource in request.AvailableResources)
            {
                // Only Limit resources are collected; every other resource type is ignored.
                switch (resource.ParseResourceType())
                {
                    case JobResourceType.Limit:
                        {
                            try
                            {
                                LimitGroupStub limitStub = LimitResources.ResourceToLimitStub(resource);
                                if (limitStub != null)
                                {
                                    limitStubs[resource.Name] = limitStub;
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                // A limit that can't be parsed is skipped with a warning instead
                                // of failing the whole assignment.
                                Trace2.WriteLine($"WARNING: Could not interpret Limit Resource '{resource.Name}' due to schema differences. It will not be used for scheduling decisions.");
                            }

                            break;
                        }
                }
            }

            int currentTaskCount = request.CurrentTaskCount;
            // With CPU affinity overridden, the count is the number of affinity entries (four
            // entries give 4, whatever the machine has); otherwise it is the worker's reported CPU
            // count.
            int activeCpusCount = slaveSettings.OverrideCpuAffinity ? slaveSettings.CpuAffinity.Length : slaveInfo.CPUs;

            // Arguments are positional and must follow the TaskAssignmentParameters constructor
            // order. The last flag is true when the worker reports any AWS info.
            return new TaskAssignmentParameters(
                request.NodeId,
                slaveInfo.MachineRealName,
                activeCpusCount,
                request.TaskCount,
                currentTaskCount,
                request.PreferredJob,
                -1, // Like DeadlineSlave, RCS no longer supports multi-GPU task assignment (i.e. a single slave running multiple logical workers).
                request.PreferredJobOnly,
                limitStubs,
                request.ExcludeJobs,
                request.ExcludeLimits,
                slaveInfo.AWSInfo.Count > 0);
        }

        /// <summary>
        /// Converts the assignment result to wire form: assigned tasks, updated limit stubs as
        /// allocated resources, and each metered application as an Application resource with a
        /// count of 1.
        /// </summary>
        private AssignTaskResponse GetSerializableTaskAssignmentOutput(TaskAssignmentOutput taskAssignmentOutput)
        {
            var assignedTasks = new List<AssignedTask>();
            foreach (var assignedTask in taskAssignmentOutput.AssignedTasks)
            {
                assignedTasks.Add(AssignedTask.FromTask(assignedTask));
            }

            var allocatedResourceLimits = new List<JobResource>();
            foreach (var limitStub in taskAssignmentOutput.UpdatedLimitStubs.Values)
            {
                allocatedResourceLimits.Add(LimitResources.ResourceFromLimitStub(limitStub));
            }

            var requiredResources = new List<JobResource>();
            foreach (var meteredApplication in taskAssignmentOutput.MeteredApplications)
            {
                requiredResources.Add(new JobResource(JobResourceType.Application, meteredApplication, 1));
            }

            // JobID is null when no job was assigned.
            return new AssignTaskResponse
            {
                JobID = taskAssignmentOutput.AssignedJob?.JobId,
                Tasks = assignedTasks,
                AllocatedResources = allocatedResourceLimits,
                RequiredResources = requiredResources
            };
        }
    }
}
