/*
 * Serves user and permission group records under /db/users, and each action forwards its arguments
 * to the matching LegacyService call and returns that result directly. Reads take invalidateCache
 * and transactionID from the query string. Name lists and records for bulk reads, saves and
 * deletes come in the JSON body.
 */
using System;
using Deadline.Permissions;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Users;
using DeadlineRCS.LegacyControllers.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;


namespace DeadlineRCS.LegacyControllers.DataBase
{
    /// <summary>
    /// The absolute class route puts every action under /db/users, and [ApiController] answers
    /// requests that fail to bind with 400.
    /// </summary>
    [ApiController]
    [Route("/db/users")]
    public class UsersController : BaseLegacyController
    {
        #region User
        #region GET
        /// <summary>
        /// name is taken from the path, and invalidateCache and transactionID from the query. A
        /// missing invalidateCache binds to false.
        /// </summary>
        [Route("permissiongroup/user/{name}")]
        [HttpGet]
        public DataBatch<PermissionGroup> GetUserPermissionGroups(String name, Boolean invalidateCache, String transactionID)
        {
            return (LegacyService.GetUserPermissionGroups(name, invalidateCache, transactionID));
        }
        #endregion GET
        #region POST

        /// <summary>
        /// POST lets the list of names travel in the body. The service receives userNames first,
        /// then invalidateCache and transactionID.
        /// </summary>
        [Route("list")]
        [HttpPost]
        public DataBatch<UserInfo> GetUsers(Boolean invalidateCache, String transactionID, [FromBody] String[] userNames)
        {
            return (LegacyService.GetUsers(userNames, invalidateCache, transactionID));
        }
        #endregion POST
        #region GET

        /// <summary>
        /// Both values come from the query string and are forwarded in the same order.
        /// </summary>
        [Route("names")]
        [HttpGet]
        public DataBatch<String> GetUserNames(Boolean invalidateCache, String transactionID)
        {
            return (LegacyService.GetUserNames(invalidateCache, transactionID));
        }
        #endregion GET

        #region POST

        [Route("delete")]
        [HttpPost]
        public Boolean DeleteUsers([FromBody] String[] userNames)
        {
            return (LegacyService.DeleteUsers(userNames));
        }

        [Route("save")]
        [HttpPost]
        public Boolean SaveUsers(UserInfo[] userInfos)
        {
            return (LegacyService.SaveUsers(userInfos));
        }

        [Route("permissiongroup/delete")]
        [HttpPost]
        public Boolean DeletePermissionGroups([FromBody] String[] userNames)
        {
            return (LegacyService.DeletePermissionGroups(userNames));
        }
        #endregion POST

        #region GET

        [Route("permissiongroup/names")]
        [HttpGet]
        public DataBatch<String> GetPermissionGroupNames(Boolean invalidateCache, String transactionID)
        {
            return (LegacyService.GetPermissionGroupNames(invalidateCache, transactionID));
        }
        #endregion GET

        #region POST

        [Route("permissiongroup/save")]
        [HttpPost]
        public Boolean SavePermissionGroups([FromBody] PermissionGroup[] groups)
        {
            return (LegacyService.SavePermissionGroups(groups));
        }
        #endregion POST

        #region GET

        /// <summary>
        /// userName comes from the path. This call returns one PermissionGroup rather than a batch,
        /// so it takes no transactionID.
        /// </summary>
        [Route("permissiongroup/{userName}")]
        [HttpGet]
        public PermissionGroup GetPermissionGroup(String userName, Boolean invalidateCache)
        {
            return (LegacyService.GetPermissionGroup(userName, invalidateCache));
        }
        #endregion GET

        #region POST
        /// <summary>
        /// This is the bulk form of the path-based lookup: names come in the body and a DataBatch
        /// of groups is returned.
        /// </summary>
        [Route("permissiongroups")]
        [HttpPost]
        public DataBatch<PermissionGroup> GetPermissionGroups(Boolean invalidateCache, String transactionID, [FromBody] String[] userNames)
        {
            return (LegacyService.GetPermissionGroups(userNames, invalidateCache, transactionID));
        }
        #endregion POST

        #region GET

        /// <summary>
        /// userName comes from the path, and the service's Boolean answer is the response body.
        /// </summary>
        [Route("exists/{userName}")]
        [HttpGet]
        public Boolean UserExists(String userName)
        {
            return (LegacyService.UserExists(userName));
        }
        #endregion GET

        #endregion User
    }
}
