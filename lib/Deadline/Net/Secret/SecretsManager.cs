using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Deadline.Configuration;
using Deadline.Controllers.Interfaces;
using Deadline.Models;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.Utils;
using Deadline.StorageDB.MongoDB;
using Deadline.Users;
using FranticX.Diagnostics;
using MongoServer;

namespace Deadline.Net.Secret
{
    /// <summary>
    /// The repository's secrets management settings. The administrator's password comes in plain only on its way to
    /// the storage, which keeps it as the administrator identity's salted hash.
    /// </summary>
    public class SecretsManagementSettings
    {
        public bool Enabled { get; set; }
        public string AdminName { get; set; }
        public string AdminPassword { get; set; }
    }

    /// <summary>
    /// A secret as the database keeps it: its value encrypted with the master key KeyId (base64 of IV and cipher).
    /// </summary>
    public class StoredSecret
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string KeyId { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Secrets management in the repository's database: identities, their registration settings, secrets, master
    /// keys and the audit log.
    /// </summary>
    public class SecretsManager : IIdentityController, ISecretsAuditLogController, ISecretsManagementController, ISecretsManagementAdminController
    {
        /// <summary>
        /// Used both as the id of the settings document and as the administrator role name.
        /// </summary>
        private const string Admin = "Admin";

        private readonly MongoGenericStorage<SecretsManagementSettings> m_settings;
        private readonly MongoGenericStorage<Identity> m_identities;
        private readonly MongoGenericStorage<IdentityRegistrationSetting> m_directSettings;
        private readonly MongoGenericStorage<IdentityRegistrationSetting> m_loadBalancerSettings;
        private readonly MongoGenericStorage<StoredSecret> m_secrets;
        private readonly MongoGenericStorage<MasterKey> m_keys;
        private readonly MongoGenericStorage<AuditInfo> m_auditLog;

        public SecretsManager( MongoDatabase database )
        {
            m_settings = new MongoGenericStorage<SecretsManagementSettings>( database, null );
            m_identities = new MongoGenericStorage<Identity>( database, "Identities" );
            m_directSettings = new MongoGenericStorage<IdentityRegistrationSetting>( database, "RcsDirectRegistrationSettings" );
            m_loadBalancerSettings = new MongoGenericStorage<IdentityRegistrationSetting>( database, "LoadBalancerRegistrationSettings" );
            m_secrets = new MongoGenericStorage<StoredSecret>( database, "Secrets" );
            m_keys = new MongoGenericStorage<MasterKey>( database, "MasterKeys" );
            m_auditLog = new MongoGenericStorage<AuditInfo>( database, "SecretsAuditLog" );
        }

        public SecretsManagementSettings GetSettings()
        {
            // With nothing saved, the defaults are returned: disabled, with no admin name.
            return m_settings.Get( Admin ) ?? new SecretsManagementSettings();
        }

        /// <summary>
        /// A password given makes the administrator identity (registered, role Admin) with it, or gives it the password.
        /// </summary>
        public void SaveSettings( SecretsManagementSettings settings )
        {
            // A null password leaves the administrator identity as it is. Any other value, even
            // empty, replaces it.
            if( settings.AdminPassword != null )
            {
                // Saved whole, so any other roles or state that identity had are replaced by the
                // Admin role alone.
                Identity admin = new Identity { Id = settings.AdminName, Roles = { Admin }, Status = RegistrationStatus.Registered, Type = IdentityType.User };
                (admin.SecretHash, admin.SecretSalt) = UserInfo.HashSecret( settings.AdminPassword );
                m_identities.Save( admin.Id, admin );
                // Cleared before the settings are saved, so the plain password is never stored
                // with them. This also changes the caller's object.
                settings.AdminPassword = null;
            }
            m_settings.Save( Admin, settings );
        }

        public IIdentity ValidateIdentity( string name, string secret, string requiredRole )
        {
            // An empty name is never looked up.
            Identity identity = string.IsNullOrEmpty( name ) ? null : m_identities.Get( name );
            // An unknown identity, one without a hash, and a wrong secret all get the same
            // message. With no required role, only the secret is checked, whatever the status.
            if( identity?.SecretHash == null || !UserInfo.VerifySecret( secret, identity.SecretHash, identity.SecretSalt )
                || requiredRole != null && ( !identity.Roles.Contains( requiredRole ) || identity.Status != RegistrationStatus.Registered ) )
            {
                throw new AuthorizationException( "Invalid credentials provided." );
            }
            return identity;
        }

        /// <summary>
        /// Saves a new identity: registered with the roles of the first registration setting that matches its
        /// addresses, else pending until an administrator approves it.
        /// </summary>
        public IIdentity RegisterIdentity( Identity identity )
        {
            // An existing id is rejected, so re-registering cannot overwrite granted roles or
            // status.
            if( m_identities.Get( identity.Id ) != null )
            {
                throw new RequestValidationException( "The identity '" + identity.Id + "' is registered already." );
            }
            // Equal addresses mean a direct connection. Otherwise the connection address is taken
            // as the load balancer's, and both addresses must match. The first match in stored
            // order wins.
            IdentityRegistrationSetting setting = identity.IpAddress == identity.ConnectionIpAddress
                ? m_directSettings.GetAll().FirstOrDefault( s => Matches( s.ClientIpAddress, identity.IpAddress ) )
                : m_loadBalancerSettings.GetAll().FirstOrDefault( s => Matches( s.LoadBalancerIpAddress, identity.ConnectionIpAddress ) && Matches( s.ClientIpAddress, identity.IpAddress ) );
            identity.Status = setting == null ? RegistrationStatus.Pending : RegistrationStatus.Registered;
            // A pending identity gets no roles.
            identity.Roles = setting?.Roles ?? new List<string>();
            m_identities.Save( identity.Id, identity );
            return identity;
        }

        /// <summary>
        /// Whether the address lies in the addresses and CIDR ranges given; any address does when none are given.
        /// </summary>
        public static bool Matches( string addresses, string address )
        {
            // The whole string goes in as a single whitelist entry.
            return string.IsNullOrEmpty( addresses ) || new DeadlineNetworkFilters( true ) { Whitelist = { CIDRs = { addresses } } }.Test( address );
        }

        /// <summary>
        /// The identities after lastId (by id) whose Id, Status, Type or Role is one that the filter of that name lists.
        /// </summary>
        public void DescribeIdentities( Dictionary<string, List<string>> filters, string lastId, int maxResults, out List<IIdentity> identities, out bool hasMoreResults )
        {
            IEnumerable<Identity> found = m_identities.GetAll();
            foreach( (string name, List<string> values) in filters ?? new Dictionary<string, List<string>>() )
            {
                // Names are matched exactly and case-sensitively; Status and Type compare against
                // enum member names. An unknown name throws.
                Func<Identity, string, bool> test = name switch
                {
                    "Id" => ( i, v ) => i.Id == v,
                    "Status" => ( i, v ) => i.Status.ToString() == v,
                    "Type" => ( i, v ) => i.Type.ToString() == v,
                    "Role" => ( i, v ) => i.Roles.Contains( v ),
                    _ => throw new UnsupportedFilterException( name )
                };
                // Values under one name are alternatives, and each name narrows further. ToList
                // applies this pass before the next one.
                found = found.Where( i => values.Any( v => test( i, v ) ) ).ToList();
            }
            // Pages are keyed by identity id.
            identities = PaginationToken.GetPage( found, i => i.Id, lastId, maxResults, out hasMoreResults ).ToList<IIdentity>();
        }

        /// <summary>
        /// Gives the identities their roles and status.
        /// </summary>
        public void UpdateIdentities( List<IIdentity> identities )
        {
            // Saved one at a time, so an unknown id throws after the earlier ones are already
            // updated.
            foreach( IIdentity update in identities )
            {
                Identity identity = m_identities.Get( update.Id ?? "" ) ?? throw new ResourceNotFoundException( "There is no identity '" + update.Id + "'." );
                // Null roles keep the current ones, but the status is always overwritten.
                identity.Roles = update.Roles ?? identity.Roles;
                identity.Status = update.Status;
                m_identities.Save( identity.Id, identity );
            }
        }

        public void DeleteIdentities( List<string> ids )
        {
            // A null list deletes nothing.
            ids?.ForEach( id => m_identities.Delete( id ) );
        }

        public List<IdentityRegistrationSetting> GetRcsDirectRegistrationSettings() => m_directSettings.GetAll();

        public void CreateRcsDirectRegistrationSetting( IdentityRegistrationSetting setting ) => SaveSetting( m_directSettings, setting );

        public void UpdateRcsDirectRegistrationSetting( IdentityRegistrationSetting setting ) => SaveSetting( m_directSettings, setting );

        public void DeleteRcsDirectRegistrationSetting( string id ) => m_directSettings.Delete( id );

        public List<IdentityRegistrationSetting> GetLoadBalancerRegistrationSettings() => m_loadBalancerSettings.GetAll();

        public void CreateLoadBalancerRegistrationSetting( IdentityRegistrationSetting setting ) => SaveSetting( m_loadBalancerSettings, setting );

        public void UpdateLoadBalancerRegistrationSetting( IdentityRegistrationSetting setting ) => SaveSetting( m_loadBalancerSettings, setting );

        public void DeleteLoadBalancerRegistrationSetting( string id ) => m_loadBalancerSettings.Delete( id );

        private static void SaveSetting( MongoGenericStorage<IdentityRegistrationSetting> settings, IdentityRegistrationSetting setting )
        {
            // An id is made only when there is none. A given id overwrites, so Create with an
            // existing id acts as Update.
            setting.Id ??= Guid.NewGuid().ToString( "N" );
            settings.Save( setting.Id, setting );
        }

        public void Log( AuditInfo auditInfo, string message, bool trace )
        {
            auditInfo.Message = message;
            // Each entry gets a fresh id, so entries are only added, never overwritten.
            m_auditLog.Save( Guid.NewGuid().ToString( "N" ), auditInfo );
            if( trace )
            {
                Trace2.WriteLine( "Secrets audit: " + message );
            }
        }

        public string GetSecret( string secretId )
        {
            StoredSecret secret = m_secrets.Get( secretId ) ?? throw new ResourceNotFoundException( "There is no secret '" + secretId + "'." );
            // Decrypted with the key that encrypted it, not the current one.
            return Decrypt( m_keys.Get( secret.KeyId ), secret.Value );
        }

        public string PutSecret( string secretId, string secretString, string description )
        {
            // A current key is created on demand if there is none.
            MasterKey key = CurrentKey();
            m_secrets.Save( secretId, new StoredSecret { Id = secretId, Description = description, KeyId = key.Id, Value = Encrypt( key, secretString ) } );
            return secretId;
        }

        public void ValidateAdminAuthority( string identityId, AuditInfo auditInfo )
        {
            Identity identity = m_identities.Get( identityId ?? "" );
            // Checks only registration and the Admin role, not a secret.
            if( identity == null || identity.Status != RegistrationStatus.Registered || !identity.Roles.Contains( Admin ) )
            {
                throw new AuthorizationException( "Invalid admin authority." );
            }
        }

        public List<IMasterKey> ListAllMasterKeys()
        {
            // Ensures a current key exists, so the list is never empty.
            CurrentKey();
            return m_keys.GetAll().ToList<IMasterKey>();
        }

        public void RequestKeyRotation( string primaryId, string primarySecret, string keyId )
        {
            ValidateIdentity( primaryId, primarySecret, Admin );
            MasterKey key = m_keys.Get( keyId ?? "" ) ?? throw new ResourceNotFoundException( "There is no master key '" + keyId + "'." );
            // A non-current key only triggers re-encryption. The old key is unmarked before the
            // new one is made, so only one key is current.
            if( key.IsCurrent )
            {
                key.IsCurrent = false;
                m_keys.Save( key.Id, key );
                NewKey();
            }
            // Re-encryption then deletes every non-current key, including the one just rotated.
            ReencryptSecrets();
        }

        /// <summary>
        /// Encrypts the secrets that an older master key encrypts with the current one, then deletes the older keys.
        /// </summary>
        public void ReencryptSecrets()
        {
            MasterKey current = CurrentKey();
            // Decrypted with each secret's own key while all old keys still exist.
            foreach( StoredSecret secret in m_secrets.GetAll().Where( s => s.KeyId != current.Id ) )
            {
                secret.Value = Encrypt( current, Decrypt( m_keys.Get( secret.KeyId ), secret.Value ) );
                secret.KeyId = current.Id;
                m_secrets.Save( secret.Id, secret );
            }
            // Deleted only after every secret moves, so a failure in the loop leaves old secrets
            // readable.
            m_keys.GetAll().Where( k => !k.IsCurrent ).ToList().ForEach( k => m_keys.Delete( k.Id ) );
        }

        private MasterKey CurrentKey()
        {
            // The first key marked current is used; with none, a new one is made.
            return m_keys.GetAll().FirstOrDefault( k => k.IsCurrent ) ?? NewKey();
        }

        private MasterKey NewKey()
        {
            // 32 random bytes give an AES-256 key, stored as base64.
            MasterKey key = new MasterKey { Id = Guid.NewGuid().ToString( "N" ), CreationDate = DateTime.UtcNow, IsCurrent = true, Key = Convert.ToBase64String( RandomNumberGenerator.GetBytes( 32 ) ) };
            m_keys.Save( key.Id, key );
            return key;
        }

        private static string Encrypt( MasterKey key, string value )
        {
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String( key.Key );
            // A fresh 16-byte IV per call makes the same value encrypt differently each time. For
            // example, 5 bytes pad to 16, plus the IV gives 32 bytes, or 44 base64 characters.
            byte[] iv = RandomNumberGenerator.GetBytes( 16 );
            // A null value is encrypted as an empty string.
            return Convert.ToBase64String( iv.Concat( aes.EncryptCbc( Encoding.UTF8.GetBytes( value ?? "" ), iv ) ).ToArray() );
        }

        private static string Decrypt( MasterKey key, string value )
        {
            using Aes aes = Aes.Create();
            aes.Key = Convert.FromBase64String( key.Key );
            byte[] data = Convert.FromBase64String( value );
            // The first 16 bytes are the IV and the rest is cipher text, mirroring Encrypt's
            // layout.
            return Encoding.UTF8.GetString( aes.DecryptCbc( data.AsSpan( 16 ), data.AsSpan( 0, 16 ) ) );
        }
    }
}
