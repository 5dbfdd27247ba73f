using System.Linq;

using Deadline.Controllers;
using Deadline.Permissions;
using Deadline.ProxyServer.API.ServiceModels;
using Deadline.Users;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/users: the users and permission groups in the UserStorage. Where names are posted, none (null) means all.
    /// </summary>
    public partial class ProxyWebService
    {
        private static UserStorage UserStorage => DataController.UserStorage;

        public DataBatch<PermissionGroup> GetUserPermissionGroups( string name, bool invalidateCache, string transactionID )
        {
            return Batch( UserStorage.GetUserPermissionGroups( name ), transactionID );
        }

        public DataBatch<UserInfo> GetUsers( string[] userNames, bool invalidateCache, string transactionID )
        {
            // Null keeps every user, and names without a user are skipped silently. Contains
            // matches exactly and is case-sensitive.
            return Batch( UserStorage.GetUsers().Where( u => userNames == null || userNames.Contains( u.Name ) ), transactionID );
        }

        public DataBatch<string> GetUserNames( bool invalidateCache, string transactionID )
        {
            return Batch( UserStorage.GetUserNames(), transactionID );
        }

        public bool DeleteUsers( string[] userNames )
        {
            return ForEach( userNames, UserStorage.DeleteUser );
        }

        public bool SaveUsers( UserInfo[] userInfos )
        {
            return ForEach( userInfos, UserStorage.SaveUser );
        }

        /// <summary>
        /// The posted names are the permission groups' names.
        /// </summary>
        public bool DeletePermissionGroups( string[] userNames )
        {
            return ForEach( userNames, UserStorage.DeletePermissionGroup );
        }

        public DataBatch<string> GetPermissionGroupNames( bool invalidateCache, string transactionID )
        {
            // Only the names are returned, in storage order.
            return Batch( UserStorage.GetPermissionGroups().Select( g => g.Name ), transactionID );
        }

        public bool SavePermissionGroups( PermissionGroup[] groups )
        {
            return ForEach( groups, UserStorage.SavePermissionGroup );
        }

        /// <summary>
        /// The permission group with that name, or null.
        /// </summary>
        public PermissionGroup GetPermissionGroup( string userName, bool invalidateCache )
        {
            return UserStorage.GetPermissionGroup( userName );
        }

        /// <summary>
        /// The posted names are the permission groups' names.
        /// </summary>
        public DataBatch<PermissionGroup> GetPermissionGroups( string[] userNames, bool invalidateCache, string transactionID )
        {
            // Null keeps every group, and an empty array keeps none. Matching is exact and
            // case-sensitive.
            return Batch( UserStorage.GetPermissionGroups().Where( g => userNames == null || userNames.Contains( g.Name ) ), transactionID );
        }

        public bool UserExists( string userName )
        {
            // A name counts as an existing user only when the storage returns a record for it.
            return UserStorage.GetUser( userName ) != null;
        }
    }
}
