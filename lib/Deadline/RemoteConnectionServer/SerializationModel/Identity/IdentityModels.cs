using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Models;
using Deadline.Models.Enums;
using Deadline.RemoteConnectionServer.SerializationModel;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.RemoteConnectionServer.SerializationModel.UpdateIdentity;
using Deadline.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.RemoteConnectionServer.SerializationModel
{
    /// <summary>
    /// An identity asks to be registered under its id, with the secret that it will authenticate with.
    /// </summary>
    public class RegisterIdentityRequest : IValidatable
    {
        public string Id { get; set; }
        public string Secret { get; set; }
        public IdentityType Type { get; set; }

        /// <summary>
        /// The JSON body never sets this. It stays null unless code fills it after deserialization,
        /// and ToIdentity copies it to the identity's IpAddress.
        /// </summary>
        [JsonIgnore]
        public string IpAddress { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // An empty Id or Secret is rejected the same as a missing one.
            if( string.IsNullOrEmpty( Id ) || string.IsNullOrEmpty( Secret ) )
            {
                validationResults.Add( "Id and Secret are required." );
            }
        }
    }

    public class RegisterIdentityResponse
    {
        public string Id { get; set; }
        public RegistrationStatus Status { get; set; }
        public List<string> Roles { get; set; }
    }

    public class IdentityDescribeRequest : IValidatable
    {
        public const int MAX_RESULTS = 100;

        public Dictionary<string, List<string>> Filters { get; set; }
        public string NextToken { get; set; }
        public int? MaxResults { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // An absent MaxResults passes, because comparisons with a null int? are false. A given
            // value must be 1 to 100, so 0 and 101 fail.
            if( MaxResults < 1 || MaxResults > MAX_RESULTS )
            {
                validationResults.Add( "MaxResults must be from 1 to " + MAX_RESULTS + "." );
            }
        }
    }

    public class IdentityDescribeResponse
    {
        public string NextToken { get; set; }
        public List<DescribeIdentity> Results { get; set; }
    }

    public class DescribeIdentity : RegisterIdentityResponse
    {
        /// <summary>
        /// IpAddress comes only from an Identity. Any other IIdentity leaves it null.
        /// </summary>
        public DescribeIdentity( IIdentity identity )
        {
            (Id, Status, Roles, Type, IpAddress) = (identity.Id, identity.Status, identity.Roles, identity.Type, ( identity as Identity )?.IpAddress);
        }

        /// <summary>
        /// Type and IpAddress are declared here, not on RegisterIdentityResponse, so
        /// ToRegisterIdentityResponse drops them.
        /// </summary>
        public IdentityType Type { get; set; }
        public string IpAddress { get; set; }
    }

    public class IdentityPaginationToken
    {
        public string LastId { get; set; }
        public string FilterHash { get; set; }
        public DateTime CreateDateUtc { get; set; }
    }

    public class JSONBaseIdentityRegistrationSettings
    {
        public string Id { get; set; }
        public RequestType RequestType { get; set; }
        public string ClientIpAddress { get; set; }
        public List<string> Roles { get; set; }
    }

    public class JSONRcsDirectIdentityRegistrationSettings : JSONBaseIdentityRegistrationSettings
    {
    }

    public class JSONLoadBalancerIdentityRegistrationSettings : JSONBaseIdentityRegistrationSettings
    {
        public string LoadBalancerIpAddress { get; set; }
    }

    public class GetRcsDirectRegistrationSettingsResponse
    {
        public List<JSONRcsDirectIdentityRegistrationSettings> Settings { get; set; }
    }

    public class GetLoadBalancerRegistrationSettingsResponse
    {
        public List<JSONLoadBalancerIdentityRegistrationSettings> Settings { get; set; }
    }

    /// <summary>
    /// Only a null list fails. An empty Settings list passes.
    /// </summary>
    public class SetRegistrationSettingsBatchRequest<T> : IValidatable
    {
        public List<T> Settings { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            if( Settings == null )
            {
                validationResults.Add( "Settings are required." );
            }
        }
    }

    public class SetRcsDirectRegistrationSettingsBatchRequest : SetRegistrationSettingsBatchRequest<JSONRcsDirectIdentityRegistrationSettings>
    {
    }

    public class SetLoadBalancerRegistrationSettingsBatchRequest : SetRegistrationSettingsBatchRequest<JSONLoadBalancerIdentityRegistrationSettings>
    {
    }

    public class GetSecretRequest : IValidatable
    {
        public string SecretId { get; set; }

        /// <summary>
        /// PutSecretRequest does not override this, so only SecretId is checked for it too.
        /// SecretString may be empty.
        /// </summary>
        public virtual void Validate( ref List<string> validationResults )
        {
            if( string.IsNullOrEmpty( SecretId ) )
            {
                validationResults.Add( "SecretId is required." );
            }
        }
    }

    public class GetSecretResponse
    {
        public string SecretId { get; set; }
        public string SecretString { get; set; }
    }

    public class PutSecretRequest : GetSecretRequest
    {
        public string SecretString { get; set; }
        public string Description { get; set; }
    }

    public class PutSecretResponse
    {
        public string SecretId { get; set; }
    }

    public class DescribeMasterKey
    {
        public DescribeMasterKey( IMasterKey key )
        {
            (Id, CreationDate, IsCurrent) = (key.Id, key.CreationDate, key.IsCurrent);
        }

        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public bool IsCurrent { get; set; }
    }

    public class MasterKeysDescribeResponse
    {
        public List<DescribeMasterKey> Results { get; set; }
    }

    public class RotateMasterKeyBatchRequest : IValidatable
    {
        public List<string> MasterKeys { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // A null list fails, but an empty one passes.
            if( MasterKeys == null )
            {
                validationResults.Add( "MasterKeys are required." );
            }
        }
    }
}

namespace Deadline.RemoteConnectionServer.SerializationModel.UpdateIdentity
{
    public class UpdateIdentityRequest
    {
        public string Id { get; set; }
        public List<string> Roles { get; set; }
        public RegistrationStatus Status { get; set; }
    }

    public class UpdateIdentityBatchRequest : IValidatable
    {
        public List<UpdateIdentityRequest> Identities { get; set; }

        public void Validate( ref List<string> validationResults )
        {
            // A null entry counts as one without an Id, and one bad entry fails the whole batch.
            // An empty list passes.
            if( Identities == null || Identities.Any( i => string.IsNullOrEmpty( i?.Id ) ) )
            {
                validationResults.Add( "Identities must list identities, each with an Id." );
            }
        }
    }

    public class RemoveIdentityBatchRequest : IValidatable
    {
        public List<string> Identities { get; set; }

        public void Validate( ref List<string> validationResults )
        {
        }
    }
}

namespace Deadline.Models.Mappers
{
    /// <summary>
    /// Between the identity routes' requests and replies and the identities and settings that the database keeps.
    /// </summary>
    public static class IdentityMapper
    {
        /// <summary>
        /// The identity that the request registers, from its address (IpAddress) and the connection's; its secret
        /// as a salted hash.
        /// </summary>
        public static Identity ToIdentity( RegisterIdentityRequest request, string remoteIp )
        {
            // The plain Secret is not kept on the identity, only its hash and salt. Status and
            // Roles keep their defaults.
            Identity identity = new Identity { Id = request.Id, Type = request.Type, IpAddress = request.IpAddress, ConnectionIpAddress = remoteIp };
            (identity.SecretHash, identity.SecretSalt) = UserInfo.HashSecret( request.Secret );
            return identity;
        }

        public static RegisterIdentityResponse ToRegisterIdentityResponse( this IIdentity identity ) => Convert<RegisterIdentityResponse>( identity );

        /// <summary>
        /// This throws on a null Identities, which Validate rejects first. Only Id, Roles and
        /// Status can carry over.
        /// </summary>
        public static List<IIdentity> ToIdentityList( this UpdateIdentityBatchRequest request ) => request.Identities.Select( i => (IIdentity)Convert<Identity>( i ) ).ToList();

        public static JSONRcsDirectIdentityRegistrationSettings ToJSONRcsDirectRegistrationSettings( this IdentityRegistrationSetting setting ) => Convert<JSONRcsDirectIdentityRegistrationSettings>( setting );

        public static IdentityRegistrationSetting ToRcsDirectIdentityRegistrationSettings( this JSONRcsDirectIdentityRegistrationSettings setting ) => Convert<IdentityRegistrationSetting>( setting );

        public static JSONLoadBalancerIdentityRegistrationSettings ToJSONLoadBalancerRegistrationSettings( this IdentityRegistrationSetting setting ) => Convert<JSONLoadBalancerIdentityRegistrationSettings>( setting );

        public static IdentityRegistrationSetting ToLoadBalancerIdentityRegistrationSettings( this JSONLoadBalancerIdentityRegistrationSettings setting ) => Convert<IdentityRegistrationSetting>( setting );

        /// <summary>
        /// This copies through JSON by property name. Members T lacks are dropped, T's others keep
        /// their defaults, and renaming a property on either side silently stops it from copying.
        /// </summary>
        private static T Convert<T>( object value ) => JObject.FromObject( value ).ToObject<T>();
    }
}
