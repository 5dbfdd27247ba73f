using System;
using System.Collections.Generic;
using System.Linq;

using Deadline.Permissions;
using Deadline.StorageDB.MongoDB;
using Deadline.Users;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The farm's users and permission groups, by name.
    /// </summary>
    public class UserStorage
    {
        private readonly MongoGenericStorage<UserInfo> m_users;
        private readonly MongoGenericStorage<PermissionGroup> m_groups;

        public UserStorage( MongoDatabase database )
        {
            m_users = new MongoGenericStorage<UserInfo>( database, "Users" );
            m_groups = new MongoGenericStorage<PermissionGroup>( database, "PermissionGroups" );
        }

        /// <summary>
        /// The user with that name, or null.
        /// </summary>
        public UserInfo GetUser( string name, bool invalidateCache = true )
        {
            return m_users.Get( name );
        }

        public UserInfo[] GetUsers()
        {
            return m_users.GetAll().ToArray();
        }

        public IList<string> GetUserNames()
        {
            return GetUsers().Select( u => u.Name ).ToList();
        }

        /// <summary>
        /// Saves the user; a plain web service password is kept as its salted hash only.
        /// </summary>
        public void SaveUser( UserInfo user )
        {
            user.HashWebPassword();
            m_users.Save( user.Name, user );
        }

        public void DeleteUser( string name )
        {
            m_users.Delete( name );
        }

        /// <summary>
        /// The permission group with that name, or null.
        /// </summary>
        public PermissionGroup GetPermissionGroup( string name )
        {
            return m_groups.Get( name );
        }

        public PermissionGroup[] GetPermissionGroups()
        {
            return m_groups.GetAll().ToArray();
        }

        /// <summary>
        /// The permission groups that list the user.
        /// </summary>
        public PermissionGroup[] GetUserPermissionGroups( string userName )
        {
            return GetPermissionGroups().Where( g => g.Users.Contains( userName, StringComparer.OrdinalIgnoreCase ) ).ToArray();
        }

        public void SavePermissionGroup( PermissionGroup group )
        {
            m_groups.Save( group.Name, group );
        }

        public void DeletePermissionGroup( string name )
        {
            m_groups.Delete( name );
        }
    }
}
