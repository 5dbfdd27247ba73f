/*
 * Exposes admin-only HTTP endpoints under /rcs/v1 for listing, updating and deleting identities
 * and for reading and changing the RCS-direct and load-balancer identity registration settings.
 * Each POST action first passes its body to the base IsValidRequestAsync, and the GET actions skip
 * that step. Every action then calls a public [NonAction] method that checks for the Admin role
 * and forwards the work to identityController. Describing identities is paged with signed tokens
 * that carry the last returned id, a hash of the request filters and a creation time. A token is
 * only accepted again with the same filters and within 24 hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deadline.Models;
using Deadline.Models.Enums;
using Deadline.Models.Mappers;
using Deadline.Net.Secret;
using Deadline.RemoteConnectionServer.Sanitization;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using DeadlineRCS.Controllers.Base;
using Deadline.StorageDB;
using Deadline;
using Deadline.Controllers.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Deadline.RemoteConnectionServer.SerializationModel.UpdateIdentity;

using FromBodyAttribute = Microsoft.AspNetCore.Mvc.FromBodyAttribute;

namespace DeadlineRCS.Controllers
{
    [Route("/rcs/v1")]
    [AuthenticationEnabled]
    [RequiresSecretsManagementAndTls]
    public class IdentityManagementController : BaseController
    {
        /// <summary>
        /// All identity and registration-setting data access goes through this controller, which
        /// comes from DataController by default or from a subclass through the protected
        /// constructor.
        /// </summary>
        private readonly IIdentityController identityController;
        private readonly ISecretsAuditLogController secretsAuditLogController;
        /// <summary>
        /// Lifetime of a pagination token, counted from its CreateDateUtc; a token created at 10:00
        /// UTC is rejected from just after 10:00 UTC the next day.
        /// </summary>
        private static readonly TimeSpan MAX_TOKEN_AGE = TimeSpan.FromHours(24);

        /// <summary>
        /// Pulls both collaborators from the static DataController when the framework builds the
        /// controller with no arguments.
        /// </summary>
        public IdentityManagementController()
        {
            identityController = DataController.IdentityController;
            secretsAuditLogController = DataController.SecretAuditController;
        }

        /// <summary>
        /// Lets a derived class supply its own identity and audit controllers instead of the
        /// DataController ones.
        /// </summary>
        protected IdentityManagementController(IIdentityController identityController, ISecretsAuditLogController secretsAuditLogController) : base()
        {
            this.identityController = identityController;
            this.secretsAuditLogController = secretsAuditLogController;
        }

        [Route("describeIdentity")]
        [HttpPost]
        public async Task<IdentityDescribeResponse> DescribeIdentitiesHttpAsync([FromBody] IdentityDescribeRequest identityDescribeRequest)
        {
            // Request validation runs before the admin check inside DescribeIdentities; if it
            // fails, the action returns null and no identity lookup happens.
            if (!await IsValidRequestAsync(identityDescribeRequest).ConfigureAwait(false))
            {
                return null;
            }

            return DescribeIdentities(identityDescribeRequest);
        }

        [Route("updateIdentity")]
        [HttpPost]
        public async Task<EmptyContentResponse> UpdateIdentitiesHttpAsync([FromBody] UpdateIdentityBatchRequest updateIdentityBatchRequest)
        {
            if (!await IsValidRequestAsync(updateIdentityBatchRequest).ConfigureAwait(false))
            {
                return null;
            }

            return UpdateIdentities(updateIdentityBatchRequest);
        }

        [Route("deleteIdentity")]
        [HttpPost]
        public async Task<EmptyContentResponse> DeleteIdentitiesHttpAsync([FromBody] RemoveIdentityBatchRequest deleteIdentityBatchRequest)
        {
            if (!await IsValidRequestAsync(deleteIdentityBatchRequest).ConfigureAwait(false))
            {
                return null;
            }

            return DeleteIdentities(deleteIdentityBatchRequest);
        }

        [Route("getIdentityRegistrationSettings")]
        [HttpGet]
        public GetRcsDirectRegistrationSettingsResponse GetRcsDirectRegistrationSettingsRoute()
        {
            // This GET has no body to validate, so the only gate besides the class attributes is
            // the admin check inside GetRcsDirectRegistrationSettings.
            return GetRcsDirectRegistrationSettings();
        }

        [Route("setIdentityRegistrationSettings")]
        [HttpPost]
        public async Task SetRcsDirectRegistrationSettingsAsync([FromBody] SetRcsDirectRegistrationSettingsBatchRequest setIdentityRegistrationSettingsBatchRequest)
        {
            if (!await IsValidRequestAsync(setIdentityRegistrationSettingsBatchRequest).ConfigureAwait(false))
            {
                return;
            }
            // The response length is set to zero only after the settings were applied; the
            // invalid-request path returns before this point.
            SetRcsDirectRegistrationSettings(setIdentityRegistrationSettingsBatchRequest);

            // Set content length to 0.
            Response.ContentLength = 0;
        }

        [Route("getLoadBalancerIdentityRegistrationSettings")]
        [HttpGet]
        public GetLoadBalancerRegistrationSettingsResponse GetLoadBalancerRegistrationSettingsRoute()
        {
            return GetLoadBalancerRegistrationSettings();
        }

        [Route("setLoadBalancerIdentityRegistrationSettings")]
        [HttpPost]
        public async Task SetLoadBalancerRegistrationSettingsAsync([FromBody] SetLoadBalancerRegistrationSettingsBatchRequest setLoadBalancerRegistrationSettingsBatchRequest)
        {
            if (!await IsValidRequestAsync(setLoadBalancerRegistrationSettingsBatchRequest).ConfigureAwait(false))
            {
                return;
            }
            SetLoadBalancerRegistrationSettings(setLoadBalancerRegistrationSettingsBatchRequest);

            // Set content length to 0.
            Response.ContentLength = 0;
        }

        /// <summary>
        /// [NonAction] keeps this public method out of routing while the HTTP action above, or
        /// other code, can still call it directly.
        /// </summary>
        [NonAction]
        public IdentityDescribeResponse DescribeIdentities(IdentityDescribeRequest request)
        {
            ValidateRequesterIsAdmin();

            // Stays empty when no filters are sent, so a token issued for an unfiltered request
            // only matches another unfiltered request.
            string previousFilterHash = "";

            if (request.Filters != null)
            {
                // Binds pagination tokens to this exact filter set; changing any filter between
                // pages changes the hash and makes the old token fail.
                previousFilterHash = SerializationUtils.HashSerializedObjectToBase64Sha256(request.Filters);
            }

            string nextId = "";

            if (!String.IsNullOrEmpty(request.NextToken))
            {
                // Throws RequestValidationException if the token's filter hash differs or the
                // token is older than MAX_TOKEN_AGE; otherwise its LastId becomes the paging
                // cursor.
                IdentityPaginationToken identityPaginationToken = ExtractPreviousIdentityPaginationToken(request.NextToken, previousFilterHash);
                nextId = identityPaginationToken.LastId;
            }

            List<IIdentity> describeIdentities;
            bool hasMoreResults;
            try
            {
                // On the first page nextId is empty. A null MaxResults falls back to
                // IdentityDescribeRequest.MAX_RESULTS. The page and the more-results flag come
                // back through the out parameters.
                identityController.DescribeIdentities(request.Filters, nextId, request.MaxResults ?? IdentityDescribeRequest.MAX_RESULTS, out describeIdentities, out hasMoreResults);
            }
            catch (UnsupportedFilterException e)
            {
                // Turns an unknown filter into a validation error that names the rejected filter.
                throw new RequestValidationException($"Filter is not supported: '{e.FilterName}'. Please see API documentation for the current set of supported filters.", e);
            }

            string nextToken = "";

            // An empty NextToken in the response tells the client there are no further pages.
            if (hasMoreResults)
            {
                nextToken = GenerateIdentityPaginationToken(describeIdentities, previousFilterHash);
            }

            return new IdentityDescribeResponse()
            {
                NextToken = nextToken,
                Results = describeIdentities.Select(identity => new DescribeIdentity(identity)).ToList()
            };
        }

        [NonAction]
        public EmptyContentResponse UpdateIdentities(UpdateIdentityBatchRequest request)
        {
            ValidateRequesterIsAdmin();
            // The whole batch is converted to identities and handed over in one call.
            identityController.UpdateIdentities(request.ToIdentityList());
            return EmptyContentResponse.Instance;
        }

        [NonAction]
        public EmptyContentResponse DeleteIdentities(RemoveIdentityBatchRequest request)
        {
            // The admin check runs before the null test, so a non-admin caller is rejected even
            // with an empty request.
            ValidateRequesterIsAdmin();

            // A null request is a no-op that still returns the empty success response.
            if (request != null)
            {
                identityController.DeleteIdentities(request.Identities);
            }
            return EmptyContentResponse.Instance;
        }

        [NonAction]
        public GetRcsDirectRegistrationSettingsResponse GetRcsDirectRegistrationSettings()
        {
            ValidateRequesterIsAdmin();

            var settings = identityController.GetRcsDirectRegistrationSettings();
            var jsonSettings = new List<JSONRcsDirectIdentityRegistrationSettings>();

            // Converts each stored setting to its JSON form, in the order identityController
            // returns them.
            foreach (var setting in settings)
            {
                jsonSettings.Add(setting.ToJSONRcsDirectRegistrationSettings());
            }
            return new GetRcsDirectRegistrationSettingsResponse()
            {
                Settings = jsonSettings
            };
        }

        [NonAction]
        public EmptyContentResponse SetRcsDirectRegistrationSettings(SetRcsDirectRegistrationSettingsBatchRequest request)
        {
            ValidateRequesterIsAdmin();

            // Settings are applied one at a time in request order. If one throws, calls already
            // made earlier in this loop are not undone here.
            foreach (var setting in request.Settings)
            {
                switch (setting.RequestType)
                {
                    case RequestType.Create:
                        // Create and Put need the full RCS-direct settings object, so the item is
                        // cast to that JSON type before conversion.
                        identityController.CreateRcsDirectRegistrationSetting(
                            ((JSONRcsDirectIdentityRegistrationSettings)setting).ToRcsDirectIdentityRegistrationSettings());
                        break;
                    case RequestType.Put:
                        identityController.UpdateRcsDirectRegistrationSetting(
                            ((JSONRcsDirectIdentityRegistrationSettings)setting).ToRcsDirectIdentityRegistrationSettings());
                        break;
                    case RequestType.Delete:
                        // Delete needs only the Id, so the cast is to the shared base settings
                        // type.
                        identityController.DeleteRcsDirectRegistrationSetting(
                            ((JSONBaseIdentityRegistrationSettings)setting).Id);
                        break;
                    default:
                        // An unrecognized RequestType stops the batch at this item with an
                        // exception.
                        throw new InvalidOperationException($"Invalid Identity Registration Settings set type provided {setting.RequestType}.");
                }
            }

            return EmptyContentResponse.Instance;
        }

        [NonAction]
        public GetLoadBalancerRegistrationSettingsResponse GetLoadBalancerRegistrationSettings()
        {
            ValidateRequesterIsAdmin();

            var settings = identityController.GetLoadBalancerRegistrationSettings();
            var jsonSettings = new List<JSONLoadBalancerIdentityRegistrationSettings>();

            foreach (var setting in settings)
            {
                jsonSettings.Add(setting.ToJSONLoadBalancerRegistrationSettings());
            }
            return new GetLoadBalancerRegistrationSettingsResponse()
            {
                Settings = jsonSettings
            };
        }

      

        [NonAction]
        public EmptyContentResponse SetLoadBalancerRegistrationSettings(SetLoadBalancerRegistrationSettingsBatchRequest request)
        {
            ValidateRequesterIsAdmin();

            // Same create, update and delete dispatch as the RCS-direct version, using the
            // load-balancer types and identityController methods.
            foreach (var setting in request.Settings)
            {
                switch (setting.RequestType)
                {
                    case RequestType.Create:
                        identityController.CreateLoadBalancerRegistrationSetting(
                            ((JSONLoadBalancerIdentityRegistrationSettings)setting).ToLoadBalancerIdentityRegistrationSettings());
                        break;
                    case RequestType.Put:
                        identityController.UpdateLoadBalancerRegistrationSetting(
                            ((JSONLoadBalancerIdentityRegistrationSettings)setting).ToLoadBalancerIdentityRegistrationSettings());
                        break;
                    case RequestType.Delete:
                        identityController.DeleteLoadBalancerRegistrationSetting(
                            ((JSONBaseIdentityRegistrationSettings)setting).Id);
                        break;
                    default:
                        throw new InvalidOperationException($"Invalid Identity Registration Settings set type provided {setting.RequestType}.");
                }
            }

            return EmptyContentResponse.Instance;
        }

        /// <summary>
        /// The token records the id of the last identity on this page so the next request can
        /// continue after it. An empty page yields an empty LastId.
        /// </summary>
        private string GenerateIdentityPaginationToken(List<IIdentity> identities, string filterHash)
        {
            var lastId = identities.Count > 0 ? identities.Last().Id : "";

            var token = new IdentityPaginationToken()
            {
                LastId = lastId,
                FilterHash = filterHash,
                CreateDateUtc = DateTime.UtcNow
            };
            // The token is signed as well as serialized, and the check on the way back in is
            // DeserializeAndVerifySignedObjectFromBase64.
            return SerializationUtils.SignAndSerializeObjectToBase64(token);
        }

        private IdentityPaginationToken ExtractPreviousIdentityPaginationToken(string nextToken, string filterHash)
        {
            // Checks the signature made in GenerateIdentityPaginationToken before any field of the
            // token is used.
            var nextTokenContents = SerializationUtils.DeserializeAndVerifySignedObjectFromBase64<IdentityPaginationToken>(nextToken);

            // For example, a token issued while filtering by one role, replayed with a different
            // role filter or with no filters, carries a different hash and is rejected.
            if (nextTokenContents.FilterHash != filterHash)
            {
                throw new RequestValidationException("Invalid token provided. Request filters do not match.");
            }

            // Expiry is measured against the token's own creation time plus MAX_TOKEN_AGE, both in
            // UTC.
            if (nextTokenContents.CreateDateUtc.Add(MAX_TOKEN_AGE) < DateTime.UtcNow)
            {
                throw new RequestValidationException("Invalid token provided. Token is expired.");
            }

            return nextTokenContents;
        }

        private void ValidateRequesterIsAdmin()
        {
            // Reads the caller's identity from the per-request HttpContext.Items under
            // "requesterIdentity". A missing entry, or one that is not an IIdentity, becomes null.
            var requesterIdentity = HttpContext.Items["requesterIdentity"] as IIdentity;

            // Both a missing identity and an identity without the "Admin" role get the same
            // AuthorizationException message.
            if (requesterIdentity == null || !requesterIdentity.Roles.Contains("Admin"))
            {
                throw new AuthorizationException("Invalid credentials provided.");
            }
        }
    }
}
