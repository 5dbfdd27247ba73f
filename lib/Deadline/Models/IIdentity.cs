using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Deadline.Models
{
    [JsonConverter( typeof( StringEnumConverter ) )]
    public enum RegistrationStatus
    {
        Pending,
        Registered,
        Revoked
    }

    [JsonConverter( typeof( StringEnumConverter ) )]
    public enum IdentityType
    {
        Machine,
        User
    }

    /// <summary>
    /// A user or machine that secrets management knows.
    /// </summary>
    public interface IIdentity
    {
        string Id { get; }

        List<string> Roles { get; }

        RegistrationStatus Status { get; }

        IdentityType Type { get; }
    }

    /// <summary>
    /// An identity as the database keeps it: its secret only as a salted hash.
    /// </summary>
    public class Identity : IIdentity
    {
        public string Id { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
        public RegistrationStatus Status { get; set; }
        public IdentityType Type { get; set; }
        public string IpAddress { get; set; }
        public string ConnectionIpAddress { get; set; }
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public string SecretHash { get; set; }
        public string SecretSalt { get; set; }
    }

    /// <summary>
    /// Gives an identity that registers from a matching address its roles at once: directly (ClientIpAddress is the
    /// connection's address) or behind a load balancer (LoadBalancerIpAddress is the connection's, ClientIpAddress the
    /// forwarded one). An empty address matches any; addresses may be CIDR ranges.
    /// </summary>
    public class IdentityRegistrationSetting
    {
        public string Id { get; set; }
        public string ClientIpAddress { get; set; }
        public string LoadBalancerIpAddress { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
    }

    public enum SecretsAuditAction
    {
        SecretRetrieved,
        SecretValueChange,
        MasterKeyListed
    }

    public class AuditInfo
    {
        public AuditInfo( SecretsAuditAction action, string identityId )
        {
            Action = action;
            IdentityId = identityId;
        }

        public SecretsAuditAction Action { get; set; }
        public string IdentityId { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; } = DateTime.UtcNow;
    }

    public interface IMasterKey
    {
        string Id { get; }
        DateTime CreationDate { get; }
        bool IsCurrent { get; }
    }

    /// <summary>
    /// The key that the secrets' values are encrypted with; only the current one encrypts.
    /// </summary>
    public class MasterKey : IMasterKey
    {
        public string Id { get; set; }
        public DateTime CreationDate { get; set; }
        public bool IsCurrent { get; set; }
        public string Key { get; set; }
    }

    public class UnsupportedFilterException : Exception
    {
        public UnsupportedFilterException( string filterName ) : base( filterName )
        {
            FilterName = filterName;
        }

        public string FilterName { get; }
    }
}

namespace Deadline.Models.Enums
{
    [Newtonsoft.Json.JsonConverter( typeof( Newtonsoft.Json.Converters.StringEnumConverter ) )]
    public enum RequestType
    {
        Create,
        Put,
        Delete
    }
}
