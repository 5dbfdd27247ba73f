/*
 * Exposes the RCS v1 HTTP endpoints for job submissions: creating a submission, adding jobs to it,
 * uploading auxiliary file chunks for a job, listing submissions page by page, and starting or
 * cancelling one. Most actions validate the request body, then hand the work to the Deadline
 * submission controller taken from the shared data controller and map its tuple result into a
 * response model. Auxiliary file uploads instead go through a proxy web service to storage under
 * the job's folder. The submission ID from creation, and the job IDs returned when jobs are
 * posted, are the route values that later calls use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Deadline.RemoteConnectionServer.SerializationModel.JobSubmission;
using DeadlineRCS.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using Deadline.GenericIdempotency;
using Deadline.Controllers;
using Deadline.Controllers.Submission;
using Deadline.ProxyServer.API;
using Deadline.ProxyServer.API.Commands.DB;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.Processes;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using Deadline.StorageDB;
using Deadline.StorageDB.Models;
using FranticX.Security;

namespace DeadlineRCS.Controllers
{

	/// <summary>
	/// Provides access to requesting the controller's submission data, and allows the user to create and set up
	/// new job submissions.
	/// </summary>
	[Route("/rcs/v1")]
    public class JobSubmissionController : BaseController
    {
        private readonly Deadline.Controllers.Submission.JobSubmissionController m_deadlineJobSubmissionController;
        private readonly ProxyWebService m_proxyWebService;

		/// <summary>
		/// Gets the current controller information.
		/// </summary>
		public JobSubmissionController()
		{
			// The cast requires DataController to be an RCSDataController; any other type throws
			// InvalidCastException when the controller is built.
			m_deadlineJobSubmissionController = ((RCSDataController) DataController).JobSubmissionController;
			// Each controller instance creates its own ProxyWebService, which only the auxiliary
			// file upload uses.
			m_proxyWebService = new ProxyWebService();
		}

		/// <summary>
		/// Request to create a new job submission.
		/// </summary>
		[IdempotencyOptIn]
		[Route("submissions")]
		[HttpPost]
		public async Task<CreateJobSubmissionResponse> CreateSubmission(
			[FromBody] CreateJobSubmissionRequest request)
		{
			// When the request fails validation, the action returns null instead of a response
			// model.
			if (!await IsValidRequestAsync(request))
			{
				return null;
			}

			// Only the username from the body is passed on; the returned ID and state are echoed
			// back unchanged.
			var (submissionId, state) = await m_deadlineJobSubmissionController.CreateSubmissionAsync(request.Username);

			return new CreateJobSubmissionResponse {SubmissionId = submissionId, State = state};
		}

		/// <summary>
		/// Post jobs to a job submission.
		/// </summary>
		[IdempotencyOptIn]
		[Route("submissions/{submissionId}")]
		[HttpPost]
		public async Task<PostSubmissionJobsResponse> PostSubmissionJobs([FromRoute] string submissionId,
			[FromBody] PostSubmissionJobsRequest request)
		{
			if (!await IsValidRequestAsync(request))
			{
				return null;
			}

			// Only Info, Plugin and AuxiliaryFileNames are copied from each request job into the
			// SubmissionJob models the submission controller accepts.
			var submissionJobs = request.Jobs
				.Select(requestJob => new SubmissionJob()
				{
					Info = requestJob.Info,
					Plugin = requestJob.Plugin,
					AuxiliaryFileNames = requestJob.AuxiliaryFileNames
				})
				.ToList();

			var (id, warnings, jobIds) =
				await m_deadlineJobSubmissionController.PostSubmissionJobsAsync(submissionId, submissionJobs);

			return new PostSubmissionJobsResponse() {SubmissionId = id, Warnings = warnings, JobIds = jobIds};
		}

		/// <summary>
		/// Upload an auxiliary file to a job to aid in job rendering.
		/// </summary>
		[IdempotencyOptIn]
		[Route("submissions/{submissionId}/jobs/{jobId}/files")]
		[HttpPost]
		public async Task PostAuxiliaryFiles([FromRoute] string submissionId, [FromRoute] string jobId)
		{
			// Every check appends its own message ending in a newline, so a single response
			// reports all the problems found.
			string errorMessage = string.Empty;

			if (!Request.Query.TryGetValue("fileName", out var fileName) || string.IsNullOrEmpty(fileName))
			{
				errorMessage += $"A file name query is required to post an auxiliary file.\n";
			}

			// When fileName is absent, the empty StringValues turns into an empty string and
			// passes this check; a name such as "a/b.png" or "a\b.png" is rejected.
			if (fileName.ToString().Contains(@"\") || fileName.ToString().Contains("/"))
			{
				errorMessage += "Auxiliary file names must not be paths ex. \"image.png\".\n";
			}

			if (!Request.Query.TryGetValue("md5", out var hash) || string.IsNullOrEmpty(hash))
			{
				errorMessage += "An MD5 hash query is required to post an auxiliary file.\n";
			}

			// The single | evaluates both sides; a missing key yields empty values that fail to
			// parse anyway, and startOffset is read only after all checks pass.
			if (!Request.Query.ContainsKey("startOffset") | !int.TryParse(Request.Query["startOffset"], out int startOffset))
			{
				errorMessage += "A starting byte offset query is required to post an auxiliary file and must be a number.\n";
			}

			// The header is parsed here only to validate it; the raw header text is what gets
			// forwarded with the file.
			if (!Request.Headers.ContainsKey("Content-Length") | !long.TryParse(Request.Headers["Content-Length"], out long contentLength))
			{ 
				errorMessage += "The Content-Length is required to post an auxiliary file and must be a number.\n";
			}

			if (!Request.Query.ContainsKey("totalLength") | !long.TryParse(Request.Query["totalLength"], out long totalLength))
			{ 
				errorMessage += "A total file length query is required to post an auxiliary file and must be a number.\n";
			}

			// The submission and job check runs even if query checks already failed, so its
			// message joins the others.
			var validateSubmissionMessage = await m_deadlineJobSubmissionController.ValidateSubmissionAndJob(submissionId, jobId);
			if (!string.IsNullOrEmpty(validateSubmissionMessage))
			{
				errorMessage += validateSubmissionMessage;
			}

			// Any accumulated error ends the request with a validation response, before the body
			// is read or anything is stored.
			if (!string.IsNullOrEmpty(errorMessage))
			{
				await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException(errorMessage), HttpContext);
				return;
			}
			
			// The md5 query arrives base64-encoded and is forwarded as its UTF-8 decoded text.
			// Malformed base64 gets the validation response.
			try
			{
				hash = Encoding.UTF8.GetString(Convert.FromBase64String(hash));
			}
			catch (FormatException)
			{
				await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException("The MD5 hash query must be base64.\n"), HttpContext);
				return;
			}
			
			// Keying on the submission, the job and an MD5 of the file name gives every chunk of
			// the same file in the same job the same key.
			var fileNameHash = Hash.ComputeHashString(fileName, HashAlgorithm.Md5);
			var fileKey = $"{submissionId}-{jobId}-{fileNameHash}";
			// For startOffset 0, Content-Length 100 and totalLength 500, this yields "bytes
			// 0-100/501".
			var storageFileRange = $"bytes {startOffset}-{startOffset+contentLength}/{totalLength+1}";
			using var fileBuffer = new MemoryStream();
			// The whole request body is buffered in memory before forwarding, so memory use grows
			// with the chunk size the client sends.
			await Request.Body.CopyToAsync(fileBuffer);
			try
			{
				var objectStoreResponse = await m_proxyWebService.PostFileAsync(Path.Combine(StorageFolders.s_jobsFolder, jobId), fileKey, fileName, hash, Request.Headers["Content-Length"], storageFileRange, fileBuffer.ToArray());
				// A non-empty ErrorDescription is reported as a BadAuxFileUpload error; on success
				// the action returns with no body.
				if (!string.IsNullOrEmpty(objectStoreResponse.ErrorDescription))
				{
					await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync(
						new ErrorResponseException(new ErrorResponse(objectStoreResponse.ErrorDescription, "BadAuxFileUpload")), HttpContext);
				}
			}
			catch (FileUploadException fileUploadException)
			{
				await HttpExceptionHandler.HandleErrorResponseExceptionResponseAsync(
					new ErrorResponseException(new ErrorResponse(fileUploadException.Message, "BadAuxFileUpload")), HttpContext);
			}
		}

        /// <summary>
        /// Request to get a list of job submissions on the controller.
        /// </summary>
		/// <param name="request">Information on what data to retrieve about the job submissions.</param>
        [Route("submissions")]
        [HttpGet]
        public async Task<GetJobSubmissionsResponse> GetSubmissionsAsync([FromBody] GetJobSubmissionsRequest request)
        {
            if (!await IsValidRequestAsync(request))
			{
                return null;
			}

            // Retrieve pagination filter info
            string paginationFilterHash = "";
            // Only the filter lists that were supplied are added; with none, the dictionary
            // becomes null and the filter hash stays empty.
            var filterDictionary = new Dictionary<string, List<string>>();
            if (request.SubmissionIdFilters != null)
            {
                filterDictionary[GetSubmissionFilters.SubmissionIdKey] = request.SubmissionIdFilters;
            }
            if (request.StateFilters != null)
            {
                filterDictionary[GetSubmissionFilters.StateKey] = request.StateFilters;
            }
            if (filterDictionary.Count == 0)
            {
                filterDictionary = null;
            }
            else
            {
                // The filter hash is given to both token verification and token creation, so a
                // page token is paired with the filters it was issued for.
                paginationFilterHash = SerializationUtils.HashSerializedObjectToBase64Sha256(filterDictionary);
            }
            
            var nextToken = request.NextToken;
            var lastEvaluatedId = "";
            // Without a token the last evaluated ID stays empty and listing starts from the first
            // submission.
            if (!string.IsNullOrEmpty(nextToken))
            {
                // The decoded token's LastId is the cursor, the ID of the last submission on the
                // previous page.
                var paginationToken = PaginationToken.VerifyAndDeserializeToken(nextToken, paginationFilterHash);
                lastEvaluatedId = paginationToken.LastId;
            }
            var filters = new GetSubmissionFilters
            {
                FilterDict = filterDictionary,
                LastId = lastEvaluatedId,
                MaxRecords = request.MaxRecords ?? GetJobSubmissionsRequest.MaxRecordsLimit,
            };

            var jobSubmissionPage = await m_deadlineJobSubmissionController.GetSubmissionsPageAsync(filters);

            List<GetJobSubmissionsResponse.SubmissionStateInfo> jobSubmissionStateInfos =
	            jobSubmissionPage.Results.Select(result => new GetJobSubmissionsResponse.SubmissionStateInfo()
	            {
		            SubmissionID = result.SubmissionID,
		            JobIds = result.JobIds,
		            State = result.State
	            }).ToList();

            // The last submission ID on this page becomes the cursor for the next one; an empty
            // page gives an empty cursor.
            var endingLastEvaluatedId = jobSubmissionStateInfos.Any() ? jobSubmissionStateInfos[^1].SubmissionID : "";

            return new GetJobSubmissionsResponse
			{
                Results = jobSubmissionStateInfos,
                NextToken = (jobSubmissionPage.HasMoreItems) ? PaginationToken.CreateToken(endingLastEvaluatedId, paginationFilterHash) : null,
			};
        }

		/// <summary>
		/// Begins processing a paused job submission on the controller.
		/// </summary>
		/// <param name="submissionId">The ID of the submission to start processing.</param>
		[Route("submissions/{submissionId}/start")]
		[HttpPost]
		public async Task<StartJobSubmissionResponse> StartSubmission([FromRoute] string submissionId)
		{
			// The response lists the IDs of the jobs that were started.
			var jobIds = await m_deadlineJobSubmissionController.StartJobSubmissionAsync(submissionId);
			return new StartJobSubmissionResponse {Message = "Submission " + submissionId + " succesfully started.", StartedJobIds = jobIds};
		}

		/// <summary>
		/// Cancels a job submission on the controller.
		/// </summary>
		/// <param name="submissionId">The ID of the submission to cancel.</param>
		[Route("submissions/{submissionId}/cancel")]
		[HttpPost]
		public async Task<CancelJobSubmissionResponse> CancelSubmission([FromRoute] string submissionId)
		{
            // Cancelling returns only a confirmation message built from the route's submission ID.
            await m_deadlineJobSubmissionController.CancelJobSubmissionAsync(submissionId);
            return new CancelJobSubmissionResponse {Message = "Submission " + submissionId + " has been canceled."};
		}
    }
}
