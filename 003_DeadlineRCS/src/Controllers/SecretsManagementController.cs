/*
 * Serves HTTP endpoints for reading and storing secrets and for listing and rotating master keys.
 * Every endpoint reads the caller's identity from HttpContext.Items and runs
 * ValidateAdminAuthority before touching the data layer; the two secret endpoints first check the
 * secret ID's namespace against the caller's roles. An AuthorizationException is turned into an
 * HTTP response by HttpExceptionHandler and the action returns null, while any other exception is
 * written to the secrets audit log and rethrown. The three data-layer controllers come from
 * DataController in the parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deadline;
using Deadline.Controllers.Interfaces;
using Deadline.Enumerators;
using DeadlineRCS.Controllers.Base;
using Deadline.Models;
using Deadline.Net;
using Deadline.Net.RCS.Exceptions;
using Deadline.Net.Secret;
using Deadline.Net.Server;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.Controllers;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace DeadlineRCS.Controllers
{
  /// <summary>
  /// Combined with each action's Route attribute, this gives the paths /rcs/v1/getSecret,
  /// /rcs/v1/putSecret, /rcs/v1/describeMasterKeys and /rcs/v1/rotateMasterKeys.
  /// </summary>
  [Route("/rcs/v1")]
  [RequiresSecretsManagementAndTls]
  [AuthenticationEnabled]
  public class SecretsManagementController : BaseController
  {
    /// <summary>
    /// Used for admin approval checks, master key listing and key rotation requests.
    /// </summary>
    private readonly ISecretsManagementAdminController m_secretsAdminController;
    private readonly ISecretsManagementController m_secretsController;
    /// <summary>
    /// Receives both failure and success audit entries; the last argument passed to Log is true in
    /// every call here.
    /// </summary>
    private readonly ISecretsAuditLogController m_secretAuditController;

    public SecretsManagementController()
    {
      m_secretsAdminController = DataController.SecretsManagementAdminController;
      m_secretsController = DataController.SecretsManagementController;
      m_secretAuditController = DataController.SecretAuditController;
    }

    /// <summary>
    /// Constructor which injects the secrets management controller to use, mainly for unit testing purposes.
    /// </summary>
    protected SecretsManagementController(ISecretsManagementController secretsManagementController)
    {
      m_secretsController = secretsManagementController;
    }

    /// <summary>
    /// Retrieves a secret of the requested ID.
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    [Route("getSecret")]
    [HttpPost]
    public async Task<GetSecretResponse> GetSecretAsync([FromBody] GetSecretRequest getSecretRequest)
    {
      // When IsValidRequestAsync reports the body invalid, the action returns null before any
      // authorization, store access or audit entry.
      if (await IsValidRequestAsync(getSecretRequest) is false)
      {
        return null;
      }

      if (getSecretRequest == null)
      {
        throw new ArgumentNullException("getSecretRequest");
      }

      // The as-cast yields null if the Items entry is missing or of another type, and
      // requesterIdentity?.Id then gives the audit record a null Id.
      IIdentity requesterIdentity = HttpContext.Items["requesterIdentity"] as IIdentity;
      AuditInfo auditInfo = new(SecretsAuditAction.SecretRetrieved, requesterIdentity?.Id);
      string secretValue;
      try
      {
        // The namespace check runs before the admin check, so an unrecognized or role-mismatched
        // ID is rejected without consulting the admin controller.
        ValidateSecretsManagementAuthority(getSecretRequest.SecretId, requesterIdentity);
        ValidateAdminAuthority(auditInfo, requesterIdentity);
        secretValue = m_secretsController.GetSecret(getSecretRequest.SecretId);
      }
      catch (AuthorizationException authorizationException)
      {
        // Authorization failures produce an HTTP response but no audit entry.
        await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(authorizationException, HttpContext);
        return null;
      }
      catch (Exception ex)
      {
        // The failure is audited with the exception message and then rethrown unchanged to the
        // caller.
        m_secretAuditController.Log(auditInfo, $"Encountered exception trying to retrieve secret with ID {getSecretRequest.SecretId}:\n{ex.Message}", true);
        throw;
      }

      // The success entry is written only after GetSecret has returned a value.
      m_secretAuditController.Log(auditInfo, $"Successfully retrieved secret with ID {getSecretRequest.SecretId}.", true);

      return new GetSecretResponse()
      {
        SecretString = secretValue,
        SecretId = getSecretRequest.SecretId
      };
    }

    /// <summary>
    /// Stores a secret of the provided ID and value.
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    [Route("putSecret")]
    [HttpPost]
    public async Task<PutSecretResponse> PutSecretAsync([FromBody] PutSecretRequest putSecretRequest)
    {
      if (await IsValidRequestAsync(putSecretRequest) is false)
      {
        return null;
      }

      if (putSecretRequest == null)
      {
        throw new ArgumentNullException("putSecretRequest");
      }

      IIdentity requesterIdentity = HttpContext.Items["requesterIdentity"] as IIdentity;
      // Unlike GetSecretAsync, storing requires an identity and throws before any audit record is
      // built.
      if(requesterIdentity == null)
      {
        throw new ArgumentNullException("requesterIdentity");
      }

      AuditInfo auditInfo = new(SecretsAuditAction.SecretValueChange, requesterIdentity.Id);

      string createdSecretId;
      try
      {
        ValidateSecretsManagementAuthority(putSecretRequest.SecretId, requesterIdentity);
        ValidateAdminAuthority(auditInfo, requesterIdentity);
        // The response carries the ID returned by PutSecret rather than the requested SecretId.
        createdSecretId = m_secretsController.PutSecret(
          secretId: putSecretRequest.SecretId,
          secretString: putSecretRequest.SecretString,
          description: putSecretRequest.Description);
      }
      catch (AuthorizationException authorizationException)
      {
        await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(authorizationException, HttpContext);
        return null;
      }
      catch (Exception ex)
      {
        m_secretAuditController.Log(auditInfo, $"Encountered exception trying to store secret with ID {putSecretRequest.SecretId}:\n{ex.Message}", true);
        throw;
      }

      m_secretAuditController.Log(auditInfo, $"Successfully stored secret with ID {putSecretRequest.SecretId}.", true);

      return new PutSecretResponse()
      {
        SecretId = createdSecretId
      };
    }

    /// <summary>
    /// Validates the secrets management namespace exists and the identity holds the role it requires. Throws an authorization exception if not.
    /// </summary>
    private void ValidateSecretsManagementAuthority(string secretId, IIdentity identity)
    {
      // Prefixes are checked in order and each match returns or throws. For example, "/admin/db"
      // needs the Admin role, "/cloud/key" needs Server, "/plugins/x" passes for any identity, and
      // "admin/db" without the leading slash matches nothing and fails as an unrecognized
      // namespace.
      if (secretId.StartsWith("/admin/"))
      {
        if (identity.Roles.Contains("Admin"))
        {
          return;
        }
        else
        {
          throw new AuthorizationException("Invalid credentials provided.");
        }
      }

      // The balancer, cloud and events namespaces share one rule: only identities holding the
      // Server role may use them.
      if (secretId.StartsWith("/balancer/") || secretId.StartsWith("/cloud/") || secretId.StartsWith("/events/"))
      {
        if (identity.Roles.Contains("Server"))
        {
          return;
        }
        else
        {
          throw new AuthorizationException("Invalid credentials provided.");
        }
      }

      // The plugins namespace has no role requirement.
      if (secretId.StartsWith("/plugins/"))
      {
        return;
      }

      // Any ID outside the listed prefixes is rejected with an authorization error, which the
      // callers turn into an HTTP response.
      throw new AuthorizationException("Unrecognized namespace.");
    }

    /// <summary>
    /// Validates the secrets management namespace exists. Throws an authorization exception if not.
    /// </summary>
    private void ValidateSecretsManagementAuthority(string secretId)
    {
      if (secretId.StartsWith("/admin/"))
      {
        return;
      }

      if (secretId.StartsWith("/balancer/") || secretId.StartsWith("/cloud/") || secretId.StartsWith("/events/"))
      {
        return;
      }

      if (secretId.StartsWith("/plugins/"))
      {
        return;
      }

      throw new AuthorizationException("Unrecognized namespace.");
    }

    /// <summary>
    /// Validates the requester identity has approval for all actions of elevated authority. Throws an authorization exception if not.
    /// </summary>
    /// <exception cref="AuthorizationException"></exception>
    private void ValidateAdminAuthority(AuditInfo auditInfo, IIdentity requesterIdentity)
    {
      // Only User identities go through the admin approval check; any other identity type returns
      // here.
      if (requesterIdentity.Type != IdentityType.User)
      {
        // Non-human identities are currently always allowed to proceed.
        return;
      }

      try
      {
        // Any exception from the admin controller, whatever its type, is replaced by an
        // AuthorizationException, so callers answer it as an authorization failure and the
        // original message is not kept.
        m_secretsAdminController.ValidateAdminAuthority(requesterIdentity.Id, auditInfo);
      }
      catch (Exception)
      {
        throw new AuthorizationException("Invalid admin authority.");
      }
    }

    /// <summary>
    /// Retrieves all available master keys.
    /// </summary>
    [Route("describeMasterKeys")]
    [HttpGet]
    public async Task<MasterKeysDescribeResponse> DescribeMasterKeysAsync()
    {
      IIdentity requesterIdentity = HttpContext.Items["requesterIdentity"] as IIdentity;
      // This endpoint has no request body and no namespace check; admin authority is the only
      // gate.
      AuditInfo auditInfo = new(SecretsAuditAction.MasterKeyListed, requesterIdentity.Id);

      List<IMasterKey> masterKeys;
      try
      {
        ValidateAdminAuthority(auditInfo, requesterIdentity);
        masterKeys = m_secretsAdminController.ListAllMasterKeys();
      }
      catch (AuthorizationException authorizationException)
      {
        await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(authorizationException, HttpContext);
        return null;
      }
      catch (Exception ex)
      {
        m_secretAuditController.Log(auditInfo, $"Encountered exception trying to get list of master keys:\n{ex.Message}", true);
        throw;
      }

      // Each master key is wrapped in a DescribeMasterKey for the response, keeping the order of
      // ListAllMasterKeys.
      return new MasterKeysDescribeResponse()
      {
        Results = masterKeys.Select(key => new DescribeMasterKey(key)).ToList()
      };
    }

    /// <summary>
    /// Rotates the available master keys.
    /// </summary>
    [Route("rotateMasterKeys")]
    [HttpPost]
    public async Task<EmptyContentResponse> BatchRequestKeyRotationAsync([FromBody] RotateMasterKeyBatchRequest rotateMasterKeyBatchRequest)
    {
      if (await IsValidRequestAsync(rotateMasterKeyBatchRequest) is false)
      {
        return null;
      }

      if (rotateMasterKeyBatchRequest == null)
      {
        throw new ArgumentNullException("rotateMasterKeyBatchRequest");
      }

      IIdentity requesterIdentity = HttpContext.Items["requesterIdentity"] as IIdentity;
      AuditInfo auditInfo = new(SecretsAuditAction.SecretRetrieved, requesterIdentity?.Id);

      try
      {
        // Rotation checks only admin authority, since the master key IDs are not namespaced secret
        // IDs.
        ValidateAdminAuthority(auditInfo, requesterIdentity);
      }
      catch (AuthorizationException authorizationException)
      {
        await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(authorizationException, HttpContext);
        return null;
      }

      string primaryId = "", primarySecret = ""; 
      // The X-Deadline-Authorization header is parsed into an ID and secret, and that same pair is
      // passed to every rotation request below.
      string headerAuthorization = HttpContext.Request.Headers["X-Deadline-Authorization"].FirstOrDefault();
      MiddlewareSecretsHelper.ParseAuthHeader(headerAuthorization, out primaryId, out primarySecret);

      // Keys are rotated one at a time in request order, and the first failure is audited and
      // rethrown, stopping the loop. For example, with keys A, B and C, if B fails then A has
      // already been requested and C is never attempted.
      foreach (string keyId in rotateMasterKeyBatchRequest.MasterKeys)
      {
        try
        {
          m_secretsAdminController.RequestKeyRotation(primaryId, primarySecret, keyId);
        }
        catch(Exception ex)
        {
          m_secretAuditController.Log(
            auditInfo,
            $"Encountered exception trying to rotate master key {keyId}:\n{ex.Message}",
            true);
          throw;
        }
      }

      // Success returns the shared empty response instance and writes no success audit entry.
      return EmptyContentResponse.Instance;
    }
  }
}
