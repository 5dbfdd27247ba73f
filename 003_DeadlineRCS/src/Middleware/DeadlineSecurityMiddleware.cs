/*
 * Screens each request in order: the caller's IP must pass the network filters (else 403), and
 * controllers marked as needing secrets management get 404 unless it and TLS are both on.
 * Controllers marked for authentication must then present a registered identity while secrets
 * management and TLS are on, and an X-Deadline-Authorization header is validated as an admin
 * login. The next delegate is called only when these steps all pass. Network filters live in
 * static fields shared by all instances and are reloaded from settings storage once older than
 * sixty seconds, except in loopback-only mode where a fixed localhost filter is built per
 * instance. Validated identities are handed on in HttpContext.Items under "requesterIdentity".
 */
using System;
using System.Threading.Tasks;
using Deadline;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Applications;
using Deadline.StorageDB;
using Deadline.RCS.Http;
using FranticX.Diagnostics;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Deadline.Models;
using System.Linq;
using Deadline.RCS.Http.Logging;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Deadline.Net.Secret;

namespace DeadlineRCS.Middleware
{
    public class DeadlineSecurityMiddleware
    {
        private readonly DeadlineNetworkFilters networkFilters;
        /// <summary>
        /// Guards the static cache pair below; cachedNetworkFilters and cacheTimestamp are only
        /// written together while this lock is held.
        /// </summary>
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Age in seconds after which cached filters are reloaded; a request 61 seconds after the
        /// last load triggers a refresh, one at exactly 60 does not, since the comparison is
        /// strictly greater.
        /// </summary>
        private const int NetFilterCacheSeconds = 60;
        /// <summary>
        /// Static, so every middleware instance and request shares one loaded copy; null means not
        /// yet loaded or cleared.
        /// </summary>
        private static DeadlineNetworkFilters cachedNetworkFilters;
        private static DateTime cacheTimestamp = DateTime.MinValue;
        public bool SecurityEnabled { get => securityEnabled; set => securityEnabled = value; }
        private DeadlineNetworkFilters NetworkFilters { get => networkFilters; }
        private DataController CachedDataController { get => dataController; }
        private readonly RequestDelegate nextDelegate;
        /// <summary>
        /// Resolved once when the middleware is constructed and reused on every request for
        /// settings, secrets-management state and identity validation.
        /// </summary>
        private readonly DataController dataController = DeadlineApplicationManager.GetDataController(true, default(RepositoryConnectionSettings));
        private bool securityEnabled = true;
        public DeadlineSecurityMiddleware(RequestDelegate next)
        {
            nextDelegate = next;
            // In loopback-only mode the filters never come from settings storage, so stored
            // network filter changes have no effect on this instance.
            if (HttpServerContext.LocalLoopbackOnly)
            {
                // set to false to disable the identity authentication
                SecurityEnabled = true;
                // create the network filters from scratch to only allow localhost
                networkFilters = new DeadlineNetworkFilters(false) { Enabled = true };
                NetworkFilters.Whitelist.CIDRs.Add("127.0.0.1");
                return;
            }

            // Using passed down next param to remove direct dependency on the HttpService type.
            // This feels neater:
            // - It allows the use of mocks in the tests
            // - It allows to use dependency injection to feed the DeadlineSecurityMiddleware constructor

            networkFilters = GetCachedNetworkFilters(CachedDataController.SettingsStorage, NetFilterCacheSeconds);
        }

        /// <summary>
        /// Resets the cache so the next GetCachedNetworkFilters call takes the null path and
        /// reloads from storage under the lock, whatever the current timestamp.
        /// </summary>
        public static void ClearNetFilterCache() 
        {
            lock (cacheLock)
            {
                cacheTimestamp = DateTime.MinValue;
                cachedNetworkFilters = null;
            }
        }

        public async Task Invoke(HttpContext httpContext)
        {
            // The remote address is tested as a string against the localhost-only filters in
            // loopback mode, or the shared cached filters otherwise; a rejected address gets 403
            // and later middleware is not called.
            if (!(HttpServerContext.LocalLoopbackOnly ? NetworkFilters : GetCachedNetworkFilters(CachedDataController.SettingsStorage, NetFilterCacheSeconds)).Test(httpContext.Connection.RemoteIpAddress.ToString()))
            {
                httpContext.Response.StatusCode = 403;
            }
            else
            {
                // Checked before authentication, so endpoints needing secrets management answer
                // 404 rather than 403 whenever either that feature or TLS is off.
                if (IsMethodWithSecretsManagement(httpContext))
                {
                    if (!CachedDataController.SecretsManagementEnabled || !HttpServerContext.TLSEnabled) {
                        httpContext.Response.StatusCode = 404;
                        return;
                    }
                }     
                // Authentication runs first, then the admin token step; either returning false
                // means the response is already set and the next delegate is skipped.
                if (SecurityEnabled && !(await DeadlineAuthenticationProcessRequest(httpContext))) return;
                if (!await AdminSessionProcessRequest(httpContext)) return;
                await nextDelegate(httpContext);
            }
        }

        /// <summary>
        /// Returns the cached filters, loading them on first use and refreshing them once older
        /// than invalidateSeconds. The first load blocks callers on the lock so none sees null; a
        /// refresh uses TryEnter so only one thread reloads while concurrent callers return the
        /// stale copy instead of waiting.
        /// </summary>
        protected static DeadlineNetworkFilters GetCachedNetworkFilters(SettingsStorage settingsStorage, int invalidateSeconds)
        {
            DeadlineNetworkFilters local = cachedNetworkFilters;
            if (local == null)
            {
                lock (cacheLock)
                {
                    // Obtain settings from storage if they are still null.
                    if (cachedNetworkFilters == null)
                    {
                        cachedNetworkFilters = settingsStorage.GetNetworkFilters();
                        cacheTimestamp = DateTime.Now;
                    }
                    // Reassign just in case we updated it.
                    local = cachedNetworkFilters;
                }
            }
            else if ((DateTime.Now - cacheTimestamp) > TimeSpan.FromSeconds(invalidateSeconds))
            {
                // If another thread holds the lock it is already refreshing, so this caller skips
                // the reload and keeps the copy it read.
                if (Monitor.TryEnter(cacheLock))
                {
                    try
                    {
                        // Obtain settings from storage if nobody refreshed the cached ones meanwhile, or they are null.
                        if (local == cachedNetworkFilters || cachedNetworkFilters == null)
                        {
                            cachedNetworkFilters = settingsStorage.GetNetworkFilters();
                            cacheTimestamp = DateTime.Now;
                        }
                        // Reassign just in case we updated it.
                        local = cachedNetworkFilters;
                    }
                    finally
                    {
                        Monitor.Exit(cacheLock);
                    }
                }
            }
            return local;
        }

        /// <summary>
        /// Handles an optional admin login sent in X-Deadline-Authorization: the header is parsed
        /// into a name and password and validated for the Admin role. Without the header the
        /// request passes untouched; on failure the exception handler writes the response and false
        /// stops the pipeline.
        /// </summary>
        private async Task<bool> AdminSessionProcessRequest(HttpContext httpContext)
        {
            string adminSessionToken = GetAdminSessionToken(httpContext);

            // Admin token in x-deadline-authorization
            if (adminSessionToken == null)
                return true;

            try
            {
                string adminName = "";
                string adminPassword = "";
                MiddlewareSecretsHelper.ParseAuthHeader(adminSessionToken, out adminName, out adminPassword);
                var requesterIdentity = CachedDataController.IdentityController.ValidateIdentity(adminName, adminPassword, "Admin");
                // If already present remove it and add again
                if (httpContext.Items.ContainsKey("requesterIdentity"))
                {
                    httpContext.Items.Remove("requesterIdentity");
                }
                httpContext.Items.Add("requesterIdentity", requesterIdentity);
            }
            catch (AuthorizationException ex)
            {
                await HttpExceptionHandler.HandleAuthorizationExceptionResponseAsync(ex, httpContext);
                return false;
            }
            catch (Exception ex)
            {
                await HttpExceptionHandler.HandleExceptionResponseAsync(ex, httpContext);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Authenticates requests to controllers marked with AuthenticationEnabledAttribute, but
        /// only while secrets management and TLS are both enabled; other requests pass. An identity
        /// failing the role and registration check gets 403 unless an admin token header is
        /// present, in which case AdminSessionProcessRequest decides. Any exception also yields
        /// 403.
        /// </summary>
        private async Task<bool> DeadlineAuthenticationProcessRequest(HttpContext httpContext)
        {
            try
            {
                if (!(IsPassThroughRequest(httpContext) && CachedDataController.SecretsManagementEnabled && HttpServerContext.TLSEnabled))
                    return true;

                // Enable buffering cause we will be using the stream again later
                httpContext.Request.EnableBuffering();
                IIdentity requesterIdentity = await MiddlewareSecretsHelper.AuthenticateRequestAsync(httpContext.Request, CachedDataController.IdentityController);

                if (!IdentityHasAdminRoleRegisteredValid(requesterIdentity))
                {
                    if (GetAdminSessionToken(httpContext) == null)
                    {
                        Trace2.WriteLine("Authentication failed!");
                        LogFailedAuthentication(httpContext);
                        httpContext.Response.StatusCode = 403;
                        return false;
                    }
                    // Deferring here means a request with an invalid identity but an admin token
                    // succeeds or fails solely on that token's validation in the next step.
                    return true;
                }

                // Stored for downstream code; AdminSessionProcessRequest removes this entry before
                // adding its own, so an admin token's identity replaces it.
                httpContext.Items.Add("requesterIdentity", requesterIdentity);
                return true;
            }
            catch (Exception ex)
            {
                Trace2.WriteLine($"\nERROR: Authentication failed due to an exception:\n{ex}\n");
                httpContext.Response.StatusCode = 403;
                return false;
            }
        }

        /// <summary>
        /// Writes the method, path and each request header to the trace, replacing the values of
        /// credential headers with a placeholder.
        /// </summary>
        private void LogFailedAuthentication(HttpContext context)
        {
            Trace2.WriteLine($"Failed authentication=\n{context.Request.Method} {context.Request.Path}");
            foreach (var header in context.Request.Headers)
            {
                string value = IsCredentialHeader(header.Key) ? "<redacted>" : header.Value.SingleOrDefault();
                Trace2.WriteLine($"  {header.Key}={value}");
            }
        }

        /// <summary>
        /// Names are compared case-insensitively, so for example "authorization" and "COOKIE" are
        /// both redacted.
        /// </summary>
        private static bool IsCredentialHeader(string headerName)
        {
            return string.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(headerName, "X-Deadline-Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(headerName, "Cookie", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsPassThroughRequest(HttpContext context)
        {
            return IsControllerDecoratedWith<AuthenticationEnabledAttribute>(context);
        }

        private bool IsMethodWithSecretsManagement(HttpContext context)
        {
            return IsControllerDecoratedWith<RequiresSecretsManagementAndTlsAttribute>(context);
        }

        /// <summary>
        /// Looks for T on the controller class, not the action method, so one attribute covers
        /// every action in that controller. Requests with no matched endpoint, or endpoints that
        /// aren't MVC controller actions, count as undecorated.
        /// </summary>
        private bool IsControllerDecoratedWith<T>(HttpContext context) where T:Attribute
        {
            Endpoint endpoint = context.GetEndpoint();
            if (endpoint == null)
                return false;
            var controllerActionDescriptor = endpoint.Metadata.GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>();
            if (controllerActionDescriptor == null)
                return false;
            return controllerActionDescriptor.ControllerTypeInfo.AsType().HasAttribute<T>();
        }

        private string GetAdminSessionToken(HttpContext context)
        {
            // Returns only the first value when the header is repeated, and null when it is
            // absent.
            return context.Request.Headers["X-Deadline-Authorization"].FirstOrDefault();
        }

        /// <summary>
        /// Check if the Identity is not null, it has proper role and it is registered.
        /// </summary>
        /// <param name="identity">The identity to check.</param>
        /// <returns>True if the identity is valid.</returns>
        private bool IdentityHasAdminRoleRegisteredValid(IIdentity identity)
        {
            // Register valid role check
            if (identity == null ||
                !(
                    identity.Roles.Contains("Admin") ||
                    identity.Roles.Contains("Client") ||
                    identity.Roles.Contains("Server")
                ))
            {
                // Reached for a null identity, checked first so Roles is never read on null, or
                // for one holding none of Admin, Client or Server; any single one of those roles
                // suffices.
                return false;
            }
            // Register status check
            if (!identity.Status.Equals(RegistrationStatus.Registered))
                return false;
            // Passing requires both one of the listed roles and Registered status.
            return true;
        }
    }
}
