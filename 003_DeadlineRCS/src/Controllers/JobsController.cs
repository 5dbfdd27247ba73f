/*
 * Resubmits an existing job: after validating the request body it loads the job by its route id,
 * substitutes the job's own name when none was given, and wraps the value from
 * DataController.ResubmitJob under the "result" key of a JSON response.
 */
using System;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

using Deadline.RCS.Http;
using Deadline.RemoteConnectionServer.SerializationModel.Jobs;

namespace DeadlineRCS.Controllers
{
    [Route("/jobs")]
    public class JobsController : BaseController
    {
        [Route("{id}/resubmit")]
        [HttpPost]
        public async Task<RcsJsonResponse> ResubmitAsync(string id, [FromBody] ResubmitJobRequest resubmitJobRequest)
        {
            // When validation reports false, the action returns null before any storage access.
            if (await IsValidRequestAsync(resubmitJobRequest).ConfigureAwait(false) == false) return null;
            if (resubmitJobRequest == null) throw new ArgumentNullException(nameof(resubmitJobRequest));
            
            Deadline.Jobs.Job job = DataController.JobStorage.GetJob(id, true);
            
            // A null or empty name keeps the original, so a request with jobName "" resubmits
            // under job.Name.
            if (string.IsNullOrEmpty(resubmitJobRequest.jobName))
            {
                resubmitJobRequest.jobName = job.Name;
            }
            
            // The frame list, chunk size, suspension and maintenance-job fields pass through
            // unchanged.
            return new RcsJsonResponse
            {
                ["result"] =
                    DataController.ResubmitJob(job,
                        resubmitJobRequest.jobName,
                        resubmitJobRequest.frameList, 
                        resubmitJobRequest.chunkSize, 
                        resubmitJobRequest.submitSuspended, 
                        resubmitJobRequest.maintenanceJob, 
                        resubmitJobRequest.maintenanceJobStartFrame, 
                        resubmitJobRequest.maintenanceJobEndFrame
                        )
            };
        }
    }
}
