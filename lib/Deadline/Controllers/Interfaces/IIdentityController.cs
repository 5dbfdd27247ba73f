using Deadline.Models;

namespace Deadline.Controllers.Interfaces
{
    /// <summary>
    /// The identities that secrets management registers.
    /// </summary>
    public interface IIdentityController
    {
        /// <summary>
        /// The identity with that name and secret that has the role; throws AuthorizationException otherwise.
        /// </summary>
        IIdentity ValidateIdentity( string name, string secret, string requiredRole );
    }
}
