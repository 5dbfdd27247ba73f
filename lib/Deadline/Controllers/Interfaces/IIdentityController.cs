using System.Collections.Generic;

using Deadline.Models;

namespace Deadline.Controllers.Interfaces
{
    /// <summary>
    /// The identities that secrets management registers, and the settings that register them at once.
    /// </summary>
    public interface IIdentityController
    {
        /// <summary>
        /// The identity with that name and secret that has the role (any role when none is asked); throws
        /// AuthorizationException otherwise.
        /// </summary>
        IIdentity ValidateIdentity( string name, string secret, string requiredRole );

        IIdentity RegisterIdentity( Identity identity );

        void DescribeIdentities( Dictionary<string, List<string>> filters, string lastId, int maxResults, out List<IIdentity> identities, out bool hasMoreResults );

        void UpdateIdentities( List<IIdentity> identities );

        void DeleteIdentities( List<string> ids );

        List<IdentityRegistrationSetting> GetRcsDirectRegistrationSettings();

        void CreateRcsDirectRegistrationSetting( IdentityRegistrationSetting setting );

        void UpdateRcsDirectRegistrationSetting( IdentityRegistrationSetting setting );

        void DeleteRcsDirectRegistrationSetting( string id );

        List<IdentityRegistrationSetting> GetLoadBalancerRegistrationSettings();

        void CreateLoadBalancerRegistrationSetting( IdentityRegistrationSetting setting );

        void UpdateLoadBalancerRegistrationSetting( IdentityRegistrationSetting setting );

        void DeleteLoadBalancerRegistrationSetting( string id );
    }

    public interface ISecretsAuditLogController
    {
        void Log( AuditInfo auditInfo, string message, bool success );
    }

    public interface ISecretsManagementController
    {
        string GetSecret( string secretId );

        string PutSecret( string secretId, string secretString, string description );
    }

    public interface ISecretsManagementAdminController
    {
        /// <summary>
        /// Throws unless the identity is a registered administrator.
        /// </summary>
        void ValidateAdminAuthority( string identityId, AuditInfo auditInfo );

        List<IMasterKey> ListAllMasterKeys();

        /// <summary>
        /// With the administrator's credentials: a new current master key replaces the key, and the secrets are
        /// encrypted with it.
        /// </summary>
        void RequestKeyRotation( string primaryId, string primarySecret, string keyId );
    }
}
