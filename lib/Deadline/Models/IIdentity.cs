using System.Collections.Generic;

namespace Deadline.Models
{
    public enum RegistrationStatus
    {
        Pending,
        Registered,
        Revoked
    }

    /// <summary>
    /// A user or machine that secrets management knows.
    /// </summary>
    public interface IIdentity
    {
        string Id { get; }

        List<string> Roles { get; }

        RegistrationStatus Status { get; }
    }
}
