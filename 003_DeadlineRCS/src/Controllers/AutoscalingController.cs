/*
 * Serves the autoscaling HTTP API under /rcs/v1 for registering and deregistering Workers and for
 * creating, deleting, updating and listing WorkerFleets. Every action first checks
 * FeatureFlags.AutoscalingWorkerFleet, copies any route value into the request body, and runs
 * IsValidRequestAsync. It then delegates to the domain-level
 * Deadline.Controllers.AutoscalingController held in a field. Known domain exceptions are turned
 * into error responses through HttpExceptionHandler, and the action then returns null because the
 * response has already been written. The two list actions page their results with a
 * PaginationToken that is tied to a hash of the filters the caller sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Models;
using Deadline.Models.Autoscaling;
using Deadline.RCS.Http.Attributes;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.RequestValidation;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.AutoScaling;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DeadlineRCS.Controllers
{
	/// <summary>
	/// The prefix applies to every action route below, so "fleets/{fleetId}" is served at
	/// /rcs/v1/fleets/{fleetId}.
	/// </summary>
	[Route("/rcs/v1")]
	public class AutoscalingController : Base.BaseController
	{
		/// <summary>
		/// The domain controller that does the real work for every action; this class only adapts
		/// HTTP requests and responses to its calls.
		/// </summary>
		private readonly Deadline.Controllers.AutoscalingController autoscalingController;
		public AutoscalingController() : base()
		{
			// The cast assumes the base class supplied an RCSDataController; any other
			// DataController type throws InvalidCastException during construction.
			var dataController = (RCSDataController)this.DataController;
			this.autoscalingController = dataController.AutoscalingController;
		}
		/// <summary>
		/// Lets a subclass inject the domain controller directly, skipping the cast and lookup
		/// through DataController.
		/// </summary>
		protected AutoscalingController(Deadline.Controllers.AutoscalingController autoscalingController) : base()
		{
			this.autoscalingController = autoscalingController;
		}
		#region Workers
		/// <summary>
		/// Registers a newly provisioned Worker to the specified WorkerFleet
		/// </summary>
		[HttpPut]
		[Route("workers/{workerName}/register")]
		public async Task<RegisterWorkerResponse> RegisterWorkerAsync(string workerName, [FromBody] RegisterWorkerRequest registerWorkerRequest)
		{
			// With the flag off, an authorization error is written to the response instead of
			// running the action; most actions here share this guard.
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				// The null return only satisfies the signature; the client receives the error body
				// already written by the handler.
				return null!;
			}

			// The worker name from the URL overrides any name in the body, so validation and
			// registration both use the route value. The null check avoids a
			// NullReferenceException here, and a null body is passed to IsValidRequestAsync
			// unchanged.
			if (registerWorkerRequest is not null)
				registerWorkerRequest.WorkerName = workerName;
			bool isValidRequest = await this.IsValidRequestAsync(registerWorkerRequest);
			if (!isValidRequest)
				return null!;

			try
			{
				// An InvalidOperationException from the domain layer becomes a request validation
				// error, and UserResourceNotFoundException becomes a not-found error. Any other
				// exception propagates out of the action.
				this.autoscalingController.RegisterWorker(registerWorkerRequest.WorkerName, registerWorkerRequest.WorkerFleetId);
			}
			catch (InvalidOperationException invOpEx)
			{
				await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
					new RequestValidationException(invOpEx.Message), this.HttpContext);
				return null!;
			}
			catch (UserResourceNotFoundException userRsrcEx)
			{
				await HttpExceptionHandler.HandleResourceNotFoundExceptionResponseAsync(new ResourceNotFoundException(userRsrcEx.Message), this.HttpContext);
				return null!;
			}
			return new RegisterWorkerResponse()
			{
				Message = $"Successfully registered Worker : {registerWorkerRequest.WorkerName} with FleetID : {registerWorkerRequest.WorkerFleetId}"
			};
		}
		/// <summary>
		/// De-registers the Worker and stops it.
		/// </summary>
		[HttpPost]
		[Route("workers/{workerName}/deregister")]
		public async Task<DeregisterWorkerResponse> DeregisterWorkerAsync(string workerName, [FromBody] DeregisterWorkerRequest deregisterWorkerRequest)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			// Same override as in registration: the URL worker name wins over the body.
			if (deregisterWorkerRequest is not null)
				deregisterWorkerRequest.WorkerName = workerName;
			bool isValidRequest = await this.IsValidRequestAsync(deregisterWorkerRequest);
			if (!isValidRequest)
				return null!;

			try
			{
				// Only InvalidOperationException is translated here; a missing worker is not
				// mapped to not-found as it is during registration.
				this.autoscalingController.DeregisterWorker(deregisterWorkerRequest.WorkerName, deregisterWorkerRequest.WorkerStopType);
			}
			catch (InvalidOperationException invOpEx)
			{
				await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException(invOpEx.Message), this.HttpContext);
				return null!;
			}
			// WorkerName is taken from the route parameter, which equals the request value because
			// it was assigned above.
			return new DeregisterWorkerResponse()
			{
				Message = $"Worker {deregisterWorkerRequest.WorkerName} was deregistered successfully",
				WorkerName = workerName
			};
		}
		/// <summary>
		/// De-registers multiple Workers and stops them.
		/// </summary>
		[HttpPost]
		[Route("workers/batchDeregister")]
		public async Task<BatchDeregisterWorkersResponse> BatchDeregisterWorkersAsync([FromBody] BatchDeregisterWorkersRequest batchDeregisterWorkersRequest)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			// The batch endpoint has no route parameter, so the worker names come only from the
			// body.
			bool isValidRequest = await this.IsValidRequestAsync(batchDeregisterWorkersRequest);
			if (!isValidRequest)
				return null!;

			// The domain call sorts each worker's outcome into one of two out lists instead of
			// throwing. The response therefore reports the batch as processed even when every
			// worker failed, and the caller has to inspect FailedResponses.
			this.autoscalingController.BatchDeregisterWorkers(batchDeregisterWorkersRequest.WorkerNames, batchDeregisterWorkersRequest.WorkerStopType, out List<DeregisterWorkerResult> successfulResults, out List<DeregisterWorkerResult> faultedResults);
			// Both lists are mapped to the same DeregisterWorkerResponse shape, keeping only
			// Message and WorkerName from each result.
			return new BatchDeregisterWorkersResponse()
			{
				Message = "Received and processed batch deregistration of workers",
				SuccessfulResponses = successfulResults.Select(x => new DeregisterWorkerResponse
				{
					Message = x.Message,
					WorkerName = x.WorkerName
				}).ToList(),
				FailedResponses = faultedResults.Select(x => new DeregisterWorkerResponse
				{
					Message = x.Message,
					WorkerName = x.WorkerName
				}).ToList(),
			};
		}
		#endregion

		#region Fleets
		/// <summary>
		/// Creates a new Fleet with the specified properties
		/// </summary>
		[HttpPut]
		[Route("fleets")]
		public async Task<CreateFleetResponse> CreateFleetAsync([FromBody] CreateFleetRequest createFleetRequest)
		{
			// Unlike the other actions, fleet creation throws when the flag is off instead of
			// writing an authorization response. The exception leaves the action because it is
			// raised outside the try block below.
			if (!FeatureFlags.AutoscalingWorkerFleet)
				throw new InvalidOperationException("404 Page not found");

			bool isValidRequest = await this.IsValidRequestAsync(createFleetRequest);
			if (!isValidRequest)
				return null!;
			try
			{
				// The conversion runs inside the try, so an InvalidOperationException raised while
				// building the fleet is also reported as a validation error.
				string fleetId = this.autoscalingController.CreateFleet(this.ConvertToIWorkerFleet(createFleetRequest));
				return new CreateFleetResponse()
				{
					FleetId = fleetId,
					Message = $"Successfully created fleet with FleetID : {fleetId}",
				};
			}
			catch (InvalidOperationException invOpEx)
			{
				await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(new RequestValidationException(invOpEx.Message), this.HttpContext);
				return null!;
			}
			catch (UserAutoscalingException userEx)
			{
				// The status is set to 409 Conflict before the handler writes the body for the
				// user-facing autoscaling error.
				this.HttpContext.Response.StatusCode = 409;
				await HttpExceptionHandler.HandleUserExceptionResponseAsync(userEx, this.HttpContext);
				return null!;
			}
		}
		/// <summary>
		/// Permanently deletes the Fleet specified by the FleetID
		/// </summary>
		[HttpDelete]
		[Route("fleets/{fleetId}")]
		public async Task<DeleteFleetResponse> DeleteFleetAsync(string fleetId)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
				throw new InvalidOperationException("404 Page not found");

			// Delete has no body, so a request object is built from the route value so that the
			// same validation path as the other actions applies.
			DeleteFleetRequest deleteFleetRequest = new()
			{
				FleetId = fleetId,
			};

			bool isValidRequest = await this.IsValidRequestAsync(deleteFleetRequest);
			if (!isValidRequest)
				return null!;

			try
			{
				// Only UserAutoscalingException is translated, again as 409; a not-found or
				// invalid-operation error propagates.
				this.autoscalingController.DeleteFleet(deleteFleetRequest.FleetId);
				return new DeleteFleetResponse()
				{
					Message = $"Successfully deleted fleet with FleetID : {deleteFleetRequest.FleetId}"
				};
			}
			catch (UserAutoscalingException userEx)
			{
				this.HttpContext.Response.StatusCode = 409;
				await HttpExceptionHandler.HandleUserExceptionResponseAsync(userEx, this.HttpContext);
				return null!;
			}
		}

		/// <summary>
		/// Converts an HTTP Layer CreateFleetRequest object to a worker fleet object
		/// </summary>
		private IDeadlineWorkerFleet ConvertToIWorkerFleet(CreateFleetRequest createFleetRequest)
		{
			// The fleet stores the client token's SHA-256 hash from SerializationUtils rather than
			// the token itself. The nested converters read the properties of CommonWorkerSettings
			// and ScaleSettings directly, so a null nested object throws NullReferenceException
			// here.
			return new DeadlineWorkerFleet()
			{
				ClientTokenSHA256 = SerializationUtils.HashStringToBase16Sha256(createFleetRequest.ClientToken),
				Name = createFleetRequest.FleetName,
				CommonWorkerSettings = this.ConvertToICommonWorkerSettings(createFleetRequest.CommonWorkerSettings),
				ScaleSettings = this.ConvertToIScaleSettings(createFleetRequest.ScaleSettings),
				Metadata = createFleetRequest.Metadata,
				WorkerFleetId = createFleetRequest.FleetId,
			};
		}
		/// <summary>
		/// Converts an HTTP Layer CommonWorkerSettings object to an ICommonWorkerSettings object
		/// </summary>
		private ICommonWorkerSettings ConvertToICommonWorkerSettings(HttpLayerCommonWorkerSettings request)
		{
			// Copies each HTTP-layer field into the domain settings object one to one; both
			// CreateFleetAsync and UpdateFleetCommonWorkerSettingsAsync use it.
			return new CommonWorkerSettings()
			{
				Groups = request.Groups,
				Pools = request.Pools,
				OverrideSchedulingMode = request.OverrideSchedulingMode,
				SchedulingMode = request.SchedulingMode,
				UserSchedulingModeUsers = request.UserSchedulingModeUsers,
				TaskLimit = request.TaskLimit,
				NormalizedRenderTime = request.NormalizedRenderTime,
				NormalizedRenderTimeout = request.NormalizedRenderTimeout,
				ListeningPort = request.ListeningPort
			};
		}
		/// <summary>
		/// Converts an HTTP Layer ScaleSettings object to an IScaleSettings object
		/// </summary>
		private IScaleSettings ConvertToIScaleSettings(HttpLayerScaleSettings request)
		{
			// A one-to-one copy of the four scaling fields, shared by fleet creation and the
			// scale-settings update.
			return new ScaleSettings()
			{
				ScalingPolicy = request.ScalingPolicy,
				Priority = request.Priority,
				MinWorkers = request.MinWorkers,
				MaxWorkers = request.MaxWorkers
			};
		}
		/// <summary>
		/// Updates the scale settings for a Fleet.
		/// </summary>
		[HttpPatch]
		[Route("fleets/{fleetID}/scaleSettings")]
		public async Task<UpdateFleetScaleSettingsResponse> UpdateFleetScaleSettingsAsync(string fleetId, [FromBody] UpdateFleetScaleSettingsRequest request)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			// The fleet ID from the route overrides the body, so validation and the update target
			// the URL's fleet.
			if (request is not null)
				request.FleetId = fleetId;
			bool isValidRequest = await this.IsValidRequestAsync(request);
			if (!isValidRequest)
				return null!;

			try
			{
				// Only a missing fleet is translated, into a not-found response; other domain
				// errors propagate.
				this.autoscalingController.UpdateFleetScaleSettings(request.FleetId, this.ConvertToIScaleSettings(request.ScaleSettings));
			}
			catch (UserResourceNotFoundException userRsrcEx)
			{
				await HttpExceptionHandler.HandleResourceNotFoundExceptionResponseAsync(new ResourceNotFoundException(userRsrcEx.Message), this.HttpContext);
				return null!;
			}
			return new UpdateFleetScaleSettingsResponse()
			{
				Message = $"Successfully updated the scale settings for Fleet: {fleetId}"
			};
		}

		/// <summary>
		/// Updates the metadata for a Fleet.
		/// </summary>
		[HttpPatch]
		[Route("fleets/{fleetID}/metadata")]
		public async Task<UpdateFleetMetadataResponse> UpdateFleetMetadataAsync(string fleetId, [FromBody] UpdateFleetMetadataRequest request)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			if (request is not null)
				request.FleetId = fleetId;
			bool isValidRequest = await this.IsValidRequestAsync(request);
			if (!isValidRequest)
				return null!;

			try
			{
				// Metadata is passed through unchanged; a missing fleet is reported as not-found.
				this.autoscalingController.UpdateFleetMetadata(request.FleetId, request.Metadata);
			}
			catch (UserResourceNotFoundException userRsrcEx)
			{
				await HttpExceptionHandler.HandleResourceNotFoundExceptionResponseAsync(new ResourceNotFoundException(userRsrcEx.Message), this.HttpContext);
				return null!;
			}
			return new UpdateFleetMetadataResponse()
			{
				Message = $"Successfully updated the metadata for Fleet: {fleetId}"
			};
		}

		/// <summary>
		/// Updates the Common Worker Settings for the Fleet.
		/// </summary>
		[HttpPatch]
		[Route("fleets/{fleetID}/commonWorkerSettings")]
		public async Task<UpdateFleetCommonWorkerSettingsResponse> UpdateFleetCommonWorkerSettingsAsync(string fleetId, [FromBody] UpdateFleetCommonWorkerSettingsRequest request)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			if (request is not null)
				request.FleetId = fleetId;
			bool isValidRequest = await this.IsValidRequestAsync(request);
			if (!isValidRequest)
				return null!;

			try
			{
				// The settings are converted before the call, so the domain layer receives only
				// the domain type.
				this.autoscalingController.UpdateFleetCommonWorkerSettings(request.FleetId, this.ConvertToICommonWorkerSettings(request.CommonWorkerSettings));
			}
			catch (UserResourceNotFoundException userRsrcEx)
			{
				await HttpExceptionHandler.HandleResourceNotFoundExceptionResponseAsync(new ResourceNotFoundException(userRsrcEx.Message), this.HttpContext);
				return null!;
			}
			return new UpdateFleetCommonWorkerSettingsResponse()
			{
				Message = $"Successfully updated the worker settings for Fleet: {fleetId}"
			};
		}

		/// <summary>
		/// Retrieves a paginated list of WorkerFleets that exist in the Farm based on the applied filter.
		/// </summary>
		[HttpPost]
		[Route("fleets")]
		public async Task<GetFleetsResponse> GetFleetsAsync([FromBody] GetFleetsRequest getFleetsRequest)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			bool isValidRequest = await this.IsValidRequestAsync(getFleetsRequest);
			if (!isValidRequest)
				return null!;

			// A null or empty NextToken means the first page is requested.
			string? nextToken = getFleetsRequest.NextToken;
			// The filters are hashed so that a page token can be checked against the filter set it
			// was issued for. With no filters the hash stays an empty string.
			string filtersToken = "";
			if (getFleetsRequest.FleetIdFilters is not null)
			{
				filtersToken = SerializationUtils.HashSerializedObjectToBase64Sha256(getFleetsRequest.FleetIdFilters);
			}
			string lastId = "";
			if (!string.IsNullOrEmpty(nextToken))
			{
				PaginationToken? paginationToken = null;
				try
				{
					// Verification compares the token with the current filters hash, so a token
					// issued for different filters or altered by the client raises
					// RequestValidationException. That exception is returned to the caller as a
					// validation error.
					paginationToken = PaginationToken.VerifyAndDeserializeToken(nextToken, filtersToken);
					lastId = paginationToken.LastId;
				}
				catch (RequestValidationException rvEx)
				{
					await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
					rvEx, this.HttpContext);
					return null!;
				}
			}
			// When MaxRecords is absent, the default GetFleetsRequest.MaxResults is used. An empty
			// lastId starts from the beginning of the listing.
			this.autoscalingController.GetFleets(getFleetsRequest.FleetIdFilters, lastId, out bool hasMoreResults, getFleetsRequest.MaxRecords ?? GetFleetsRequest.MaxResults, out List<IDeadlineWorkerFleet> fleets);

			var convertedFleets = fleets.Select(x => new HttpLayerWorkerFleet(x)).ToList();
			// A token is only created when the domain reports more results; it is built from the
			// fleets just returned plus the same filters hash, and a null token marks the last
			// page.
			nextToken = hasMoreResults ? PaginationToken.CreateToken(fleets, filtersToken) : null;
			return new GetFleetsResponse()
			{
				NextToken = nextToken,
				Results = convertedFleets
			};
		}

		/// <summary>
		/// Retrieves the workers that are a part of the specified fleet
		/// </summary>
		[HttpPost]
		[Route("fleets/{fleetId}/workers")]
		public async Task<GetFleetWorkersResponse> GetFleetWorkersAsync(string fleetId, [FromBody] GetFleetWorkersRequest request)
		{
			if (!FeatureFlags.AutoscalingWorkerFleet)
			{
				await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(
					new AuthorizationException("This endpoint cannot be accessed yet"),
					this.HttpContext);
				return null!;
			}

			if (request is not null)
				request.FleetId = fleetId;

			bool isValidRequest = await this.IsValidRequestAsync(request);
			if (!isValidRequest)
				return null!;
			// Body-level filters are folded into one dictionary keyed "OS", "Stat" and "Ver",
			// which is what GetFleetWorkersPage receives. For example, OsFilters ["Linux"] with no
			// other filters gives {"OS": ["Linux"]}.
			string? nextToken = request.NextToken;
			Dictionary<string, List<string>>? filters = new();
			if (request.OsFilters != null)
			{
				filters["OS"] = request.OsFilters;
			}
			if (request.StateFilters != null)
			{
				filters["Stat"] = request.StateFilters;
			}
			if (request.VersionFilters != null)
			{
				filters["Ver"] = request.VersionFilters;
			}
			// An empty dictionary becomes null, so a request with no filters hashes to the empty
			// filtersToken and passes null to the domain, the same as GetFleetsAsync with no
			// filters.
			if (filters.Count < 1)
			{
				filters = null;
			}

			string filtersToken = "";
			if (filters != null)
			{
				filtersToken = SerializationUtils.HashSerializedObjectToBase64Sha256(filters);
			}
			string lastId = "";
			if (!string.IsNullOrEmpty(nextToken))
			{
				PaginationToken paginationToken;
				try
				{
					// The token must have been issued for the same filter dictionary. Changing any
					// of the OS, state or version filters between pages makes verification fail.
					paginationToken = PaginationToken.VerifyAndDeserializeToken(nextToken, filtersToken);
					lastId = paginationToken.LastId;
				}
				catch (RequestValidationException rvEx)
				{
					await HttpExceptionHandler.HandleRequestValidationExceptionResponseAsync(
					rvEx, this.HttpContext);
					return null!;
				}
			}
			// Note the argument order: the page size comes before the out parameters, and lastId
			// and filters come last.
			this.autoscalingController.GetFleetWorkersPage(request.FleetId, request.MaxRecords ?? GetFleetWorkersRequest.MaxResults, out List<TruncWorkerInfo> workers, out bool hasMoreResults, lastId, filters);
			var convertedWorkers = workers.Select(x => new HttpLayerTruncWorkerInfo(x)).ToList();
			// As with fleets, the next token is built from the returned workers and the filters
			// hash only when more results remain.
			nextToken = hasMoreResults ? PaginationToken.CreateToken(workers, filtersToken) : null;
			return new GetFleetWorkersResponse()
			{
				NextToken = nextToken,
				Results = convertedWorkers
			};
		}

		#endregion
	}
}
