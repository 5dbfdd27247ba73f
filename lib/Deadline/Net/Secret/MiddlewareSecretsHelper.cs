using System;
using System.Linq;
using System.Threading.Tasks;

using Deadline.Controllers.Interfaces;
using Deadline.Models;
using Microsoft.AspNetCore.Http;

namespace Deadline.Net.Secret
{
    /// <summary>
    /// On a controller: its requests are authenticated as an identity when secrets management is on.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public class AuthenticationEnabledAttribute : Attribute
    {
    }

    /// <summary>
    /// On a controller: it is served only when secrets management and TLS are on.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = true )]
    public class RequiresSecretsManagementAndTlsAttribute : Attribute
    {
    }

    public static class MiddlewareSecretsHelper
    {
        /// <summary>
        /// Splits "name:secret"; empty parts when the header is missing.
        /// </summary>
        public static void ParseAuthHeader( string header, out string name, out string secret )
        {
            string text = header ?? "";
            int colon = text.IndexOf( ':' );
            name = colon < 0 ? text : text.Substring( 0, colon );
            secret = colon < 0 ? "" : text.Substring( colon + 1 );
        }

        /// <summary>
        /// The identity that the request's Authorization header ("name:secret") names, null without one; the
        /// controller throws when the secret is not the identity's.
        /// </summary>
        public static Task<IIdentity> AuthenticateRequestAsync( HttpRequest request, IIdentityController identityController )
        {
            string header = request.Headers["Authorization"].FirstOrDefault();
            ParseAuthHeader( header, out string name, out string secret );
            return Task.FromResult( header == null ? null : identityController.ValidateIdentity( name, secret, null ) );
        }
    }
}
