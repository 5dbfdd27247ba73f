/*
 * Authenticates web-service requests with HTTP Basic credentials when the network settings require
 * it, and otherwise lets every request through under a placeholder identity.
 * HandleAuthenticateAsync decodes the Authorization header. ValidateUser then looks the user up
 * and checks the web password, and a separate setting decides whether empty passwords are
 * accepted. On failure, GetAuthenticationFailMessageForDebug picks the reason text, using a
 * user-name list that all handler instances share through static fields and that
 * EnsureUserIsUpdated refreshes at most once every ten minutes.
 */
using FranticX.Diagnostics;
using FranticX.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Deadline.Applications;
using Deadline.Users;
using Microsoft.AspNetCore.Authentication;

namespace DeadlineWebService.ASPNet
{
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        /// <summary>
        /// Static cache of user names shared by every handler instance. It stays null until the
        /// first successful fetch, and while it is null the user-existence check in the failure
        /// message is skipped.
        /// </summary>
        private static IList<string> _userNames;
        private static DateTime _lastUserUpdate = DateTime.MaxValue;

        public BasicAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock)
            : base(options, logger, encoder, clock)
        {
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // Starts true so that, when authentication is not required, the request falls through
            // to success with no user name.
            var isValidUser = true;
            string userName = null;
            string password = null;

            var settings = DeadlineApplicationManager.GetBaseInstance().DataController.SettingsStorage.GetRecentNetworkSettings();
            if (settings.WebServiceRequireAuthentication)
            {
                if (!Request.Headers.ContainsKey("Authorization"))
                {
                    return AuthenticateResult.Fail("Missing Authorization Header");
                }

                try
                {
                    var authenticationHeader = AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]);
                    var credentialBytes = Convert.FromBase64String(authenticationHeader.Parameter);
                    // Splitting into at most two parts keeps colons inside the password, so
                    // "ann:a:b" gives user "ann" and password "a:b". With no colon the array has
                    // one element, credentials[1] throws, and the catch reports an invalid header,
                    // as it does for bad Base64.
                    var credentials = Encoding.UTF8.GetString(credentialBytes).Split(new[] { ':' }, 2);
                    userName = credentials[0];
                    password = credentials[1];
                    isValidUser = ValidateUser(userName, password);
                }
                catch
                {
                    return AuthenticateResult.Fail("Invalid Authorization Header");
                }
            }

            if (isValidUser)
            {
                var claims = new[] {
                    new Claim(ClaimTypes.Name, userName ?? "No Authentication Required")
                };
                var identity = new ClaimsIdentity(claims, Scheme.Name);
                var principal = new ClaimsPrincipal(identity);
                return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
            }
            else
            {
                return AuthenticateResult.Fail(GetAuthenticationFailMessageForDebug(userName, password));
            }
        }

        private string GetAuthenticationFailMessageForDebug(string username, string password)
        {
            EnsureUserIsUpdated();

            if (password == null || username == null)
            {
                return "Invalid authentication information.";
            }

            // An empty password that the setting allows falls through, so its message comes from
            // the existence test or the generic text.
            if (string.IsNullOrEmpty(password))
            {
                if (!DeadlineApplicationManager.GetBaseInstance().DataController.SettingsStorage
                        .GetRecentNetworkSettings().WebServiceAllowEmptyPasswords)
                {
                    return "Empty passwords are not allowed, please provide a password.";
                }
            }

            if (_userNames != null && !_userNames.Contains(username))
            {
                return "The user does not exist.";
            }

            return "The user failed to authenticate.";
        }

        /// <summary>
        /// Returns false when no user is found. A correct empty password passes ValidatePassword
        /// but is kept only when WebServiceAllowEmptyPasswords is set.
        /// </summary>
        private static bool ValidateUser(string username, string password)
        {
            var isValidUser = false;
            var user = DeadlineApplicationManager.GetBaseInstance().DataController.UserStorage
                .GetUser(username, true);
            if (user != null)
            {
                isValidUser = ValidatePassword(user, password);
                if (isValidUser && string.CompareOrdinal(password, "") == 0)
                {
                    if (DeadlineApplicationManager.GetBaseInstance().DataController.SettingsStorage.GetRecentNetworkSettings()
                            .WebServiceAllowEmptyPasswords)
                    {
                        isValidUser = true;
                    }
                    else
                    {
                        isValidUser = false;
                    }
                }
            }

            return isValidUser;
        }

        private static bool ValidatePassword(UserInfo user, string webServicePassword)
        {
            return user.VerifyWebPassword(webServicePassword);
        }

        private static void EnsureUserIsUpdated()
        {
            var now = DateTime.Now;

            // A failed fetch is only traced and leaves the previous list (or null) in place, so a
            // null list is fetched again on the next failure.
            if (_userNames == null || (now - _lastUserUpdate).TotalMinutes > 10)
            {
                try
                {
                    _userNames =
                        DeadlineApplicationManager.GetBaseInstance().DataController.UserStorage.GetUserNames();
                    _lastUserUpdate = now;
                }
                catch (Exception ex)
                {
                    Trace2.WriteLine(
                        "error occurred while updating user names: " + ExceptionUtils.ToString(ex));
                }
            }
        }
    }
}
