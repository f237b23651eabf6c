/*
 * Client-side front end over the main server's user, group, membership and permission calls. Each
 * server-backed method asks the client for the main server and returns null outright when there is
 * none. Otherwise it awaits one or more server calls, copies the reply into User, UserGroup or
 * UserLink objects, and wraps the result in a UserManagementResponse whose Error comes from
 * ConvertUserManagementError. Users and groups are built with this instance passed in, and the
 * internal methods take those objects back to add, update or delete them. After a successful add,
 * update or delete, those methods rewrite the object's underscore-prefixed saved fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vms.Client
{
    /// <summary>
    /// Callers must treat a null response as "no main server", which is distinct from a response
    /// whose Error is Unknown.
    /// </summary>
    internal class UserManagement : IUserManagement
    {
        /// <summary>
        /// Consulted on every call for the main server, so a change of main server takes effect on
        /// the next request rather than being fixed at construction.
        /// </summary>
        private readonly VmsClient _client;

        /// <summary>
        /// No server call is made here; the user exists only locally.
        /// </summary>
        public IUser CreateUser()
        {
            return new User(this);
        }

        public async Task<UserManagementResponse<IEnumerable<IUserLink>>> GetUserLinksAsync()
        {
            // A missing server yields a null task result rather than an error response, so callers
            // must check for null before reading Error.
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<IUserLink>> response = new UserManagementResponse<IEnumerable<IUserLink>>();

            List<IUserLink> list = new List<IUserLink>();

            var links = await server.GetUserLinksAsync();
            // A null list is treated as empty, so Value is a list here even when the server
            // reported an error.
            if (links.List != null)
            {
                foreach (var link in links.List)
                {
                    list.Add(new UserLink
                    {
                        Id = link.Id,
                        Title = link.Title
                    });
                }
            }

            response.Value = list;

            // The error is converted after the list is built, so a reply that carries both entries
            // and a non-zero code returns those entries alongside an Unknown error.
            response.Error = ConvertUserManagementError(links.Error, links.ErrorText);

            return response;
        }

        public async Task<UserManagementResponse<IEnumerable<IUser>>> GetUsersAsync()
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<IUser>> response = new UserManagementResponse<IEnumerable<IUser>>();

            List<IUser> list = new List<IUser>();

            var users = await server.GetUsersAsync();
            if (users.List != null)
            {
                foreach (var user in users.List)
                {
                    // Each record becomes a User with Id, Title, FullName, EMail and Enabled; no
                    // password is passed to these objects.
                    list.Add(new User(this, user.Id, user.Title, user.FullName, user.EMail, user.Enabled));
                }
            }

            response.Value = list;

            response.Error = ConvertUserManagementError(users.Error, users.ErrorText);

            return response;
        }

        public async Task<UserManagementResponse<IUser>> GetUserAsync(int Id)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUser> response = new UserManagementResponse<IUser>();

            var user = await server.GetUserAsync(Id);
            // If the server returns no object, Value is not assigned here and only Error tells the
            // caller why.
            if (user.Object != null)
            {
                var u = user.Object;
                response.Value = new User(this, u.Id, u.Title, u.FullName, u.EMail, u.Enabled);
            }

            response.Error = ConvertUserManagementError(user.Error, user.ErrorText);

            return response;
        }

        public IUserGroup CreateUserGroup()
        {
            return new UserGroup(this);
        }

        public async Task<UserManagementResponse<IEnumerable<IUserGroup>>> GetUserGroupsAsync()
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<IUserGroup>> response = new UserManagementResponse<IEnumerable<IUserGroup>>();

            List<IUserGroup> list = new List<IUserGroup>();

            var groups = await server.GetUserGroupsAsync();
            if (groups.List != null)
            {
                foreach (var group in groups.List)
                {
                    list.Add(new UserGroup(this, group.Id, group.Title));
                }
            }

            response.Value = list;

            response.Error = ConvertUserManagementError(groups.Error, groups.ErrorText);

            return response;
        }

        public async Task<UserManagementResponse<IUserGroup>> GetUserGroupAsync(int Id)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserGroup> response = new UserManagementResponse<IUserGroup>();

            var group = await server.GetUserGroupAsync(Id);
            if (group.Object != null)
            {
                var g = group.Object;
                response.Value = new UserGroup(this, g.Id, g.Title);
            }

            response.Error = ConvertUserManagementError(group.Error, group.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUser>> DeleteUserAsync(User user)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUser> response = new UserManagementResponse<IUser>();

            // Only the Id is sent; the object's other values play no part in the delete.
            var result = await server.DeleteUserAsync(user.Id);

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            // Only on success is the object reset: Id becomes 0, the saved strings become empty,
            // _password null and _enabled true. On failure it is returned untouched.
            if (response.Error.Type == UserManagementErrorType.None)
            {
                user.Id = 0;
                user._title = "";
                user._fullName = "";
                user._eMail = "";
                user._password = null;
                user._enabled = true;
            }
            // Value is the same object that was passed in, whatever the outcome.
            response.Value = user;

            return response;
        }

        internal async Task<UserManagementResponse<IUser>> AddUserAsync(User user)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUser> response = new UserManagementResponse<IUser>();

            var result = await server.AddUserAsync(user.Title, user.FullName, user.EMail, user.Password, user.Enabled);

            // The Id from the reply is stored before the error is checked, so it is written
            // whatever the outcome.
            user.Id = result.Id;
            response.Value = user;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            // Only a successful add copies the current values into the saved fields via
            // KeepSavedValues.
            if (response.Error.Type == UserManagementErrorType.None)
                KeepSavedValues(user);

            return response;
        }

        internal async Task<UserManagementResponse<IUser>> UpdateUserAsync(User user)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUser> response = new UserManagementResponse<IUser>();

            // All current fields, including Password, are sent along with the existing Id.
            var result = await server.UpdateUserAsync(user.Id, user.Title, user.FullName, user.EMail, user.Password, user.Enabled);
        
            response.Value = user;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            // On failure the saved fields keep their earlier values.
            if (response.Error.Type == UserManagementErrorType.None)
                KeepSavedValues(user);

            return response;
        }

        /// <summary>
        /// After a successful add or update, the saved values become the ones Changed compares
        /// with.
        /// </summary>
        private static void KeepSavedValues(User user)
        {
            user._title = user.Title;
            user._fullName = user.FullName;
            user._eMail = user.EMail;
            user._password = user.Password;
            user._enabled = user.Enabled;
        }

        /// <summary>
        /// Fetches the user's group ids, then loads each group with a separate server call, so a
        /// user in N groups costs N + 1 requests.
        /// </summary>
        internal async Task<UserManagementResponse<IEnumerable<IUserGroup>>> GetUserGroupsOfUser(IUser user)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<IUserGroup>> response = new UserManagementResponse<IEnumerable<IUserGroup>>();

            List<IUserGroup> list = new List<IUserGroup>();

            var groupIds = await server.GetUserGroupIdsOfUser(user.Id);

            if (groupIds.List != null)
            {
                foreach (var id in groupIds.List)
                {
                    var group = await server.GetUserGroupAsync(id);

                    var e = ConvertUserManagementError(group.Error, group.ErrorText);
                    // A group that fails to load is skipped; its error does not reach the
                    // response.
                    if (e.Type == UserManagementErrorType.None)
                    {
                        list.Add(new UserGroup(this, group.Object.Id, group.Object.Title));
                    }
                }
            }

            response.Value = list;

            // Error reflects only the id lookup, so a response can report None while some groups
            // are missing from Value.
            response.Error = ConvertUserManagementError(groupIds.Error, groupIds.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserGroup>> DeleteUserGroupAsync(UserGroup userGroup)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserGroup> response = new UserManagementResponse<IUserGroup>();

            var result = await server.DeleteUserGroupAsync(userGroup.Id);

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            // On success the group is reset to Id 0 and an empty saved title; on failure it is
            // returned unchanged.
            if (response.Error.Type == UserManagementErrorType.None)
            {
                userGroup.Id = 0;
                userGroup._title = "";
            }
            response.Value = userGroup;

            return response;
        }

        internal async Task<UserManagementResponse<IUserGroup>> AddUserGroupAsync(UserGroup userGroup)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserGroup> response = new UserManagementResponse<IUserGroup>();

            var result = await server.AddUserGroupAsync(userGroup.Title);

            // As with users, the returned Id is stored before the error check.
            userGroup.Id = result.Id;
            response.Value = userGroup;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            // Only the saved title is refreshed, because Title is the only value sent for a group.
            if (response.Error.Type == UserManagementErrorType.None)
                userGroup._title = userGroup.Title;

            return response;
        }

        internal async Task<UserManagementResponse<IUserGroup>> UpdateUserGroupAsync(UserGroup userGroup)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserGroup> response = new UserManagementResponse<IUserGroup>();

            var result = await server.UpdateUserGroupAsync(userGroup.Id, userGroup.Title);

            response.Value = userGroup;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);
            if (response.Error.Type == UserManagementErrorType.None)
                userGroup._title = userGroup.Title;

            return response;
        }

        /// <summary>
        /// Member ids come back without their kind. The method therefore loads every user link and
        /// every group and keeps those whose Id is in the member list.
        /// </summary>
        internal async Task<UserManagementResponse<IEnumerable<IUserManagementObject>>> GetUserGroupMembersAsync(IUserGroup userGroup)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<IUserManagementObject>> response = new UserManagementResponse<IEnumerable<IUserManagementObject>>();

            var members = await server.GetUserGroupMembersAsync(userGroup.Id);
            response.Error = ConvertUserManagementError(members.Error, members.ErrorText);

            List<IUserManagementObject> list = new List<IUserManagementObject>();

            // When the member lookup fails, nothing else is fetched and Value is an empty list.
            if (response.Error.Type == UserManagementErrorType.None)
            {
                var users = await GetUserLinksAsync();
                if (users.Error.Type == UserManagementErrorType.None)
                {
                    // Example: members [3, 7], user links with ids 3 and 5, and groups with ids 7
                    // and 9 give [link 3, group 7]. Users come first, then groups. If a user and a
                    // group share a member id, both are included.
                    list.AddRange((from userLink in users.Value where members.List.Contains(userLink.Id) select userLink));
                }

                // A failure loading users or groups only drops that half of the result; the
                // response Error still reflects just the member lookup.
                var groups = await GetUserGroupsAsync();
                if (groups.Error.Type == UserManagementErrorType.None)
                {
                    list.AddRange((from @group in groups.Value where members.List.Contains(@group.Id) select @group));
                }
            }

            response.Value = list;

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> AddUserGroupMemberAsync(IUserGroup userGroup, IUserManagementObject userManagementObject)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            var result = await server.AddUserGroupMemberAsync(userGroup.Id, userManagementObject.Id);

            // Value echoes the object passed in; only Error tells whether it was added.
            response.Value = userManagementObject;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> RemoveUserGroupMemberAsync(IUserGroup userGroup, IUserManagementObject userManagementObject)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            var result = await server.RemoveUserGroupMemberAsync(userGroup.Id, userManagementObject.Id);

            // As with adding, Value is the passed object regardless of success.
            response.Value = userManagementObject;

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        /// <summary>
        /// Permissions come back as name strings for the given channel and are mapped onto the
        /// Permission enum.
        /// </summary>
        internal async Task<UserManagementResponse<IEnumerable<Permission>>> GetUserGroupPermissionsAsync(IUserGroup userGroup, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<Permission>> response = new UserManagementResponse<IEnumerable<Permission>>();

            List<Permission> list = new List<Permission>();

            var permissions = await server.GetUserGroupPermissionsAsync(userGroup.Id, channel.Id);
            if (permissions.List != null)
            {
                foreach (var permission in permissions.List)
                {
                    // Only the four known names are mapped. Any other string is dropped without
                    // error, so Value can be shorter than the server's list.
                    switch(permission)
                    {
                        case "Ptz":
                        list.Add(Permission.Ptz);
                            break;
                        case "PtzPresets":
                        list.Add(Permission.PtzPresets);
                            break;
                        case "LiveVideo":
                        list.Add(Permission.LiveVideo);
                            break;
                        case "ArchiveVideo":
                            list.Add(Permission.ArchiveVideo);
                            break;
                    }
                }
            }

            response.Value = list;

            response.Error = ConvertUserManagementError(permissions.Error, permissions.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> AddUserGroupPermissionAsync(IUserGroup userGroup, Permission permission, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            // The name goes in the first array and null in the second;
            // RemoveUserGroupPermissionAsync swaps them. ToString("g") gives the enum member name,
            // e.g. Permission.LiveVideo becomes "LiveVideo", which matches the names the getters
            // parse.
            var result = await server.UpdateUserGroupPermissionsAsync(userGroup.Id, new string[] { permission.ToString("g") }, null, channel.Id);

            // Value is never set in this response; only Error carries the outcome.
            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> RemoveUserGroupPermissionAsync(IUserGroup userGroup, Permission permission, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            var result = await server.UpdateUserGroupPermissionsAsync(userGroup.Id, null, new string[] { permission.ToString("g") }, channel.Id);

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IEnumerable<Permission>>> GetUserPermissionsAsync(IUser user, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IEnumerable<Permission>> response = new UserManagementResponse<IEnumerable<Permission>>();

            List<Permission> list = new List<Permission>();

            // Same name-to-enum mapping as GetUserGroupPermissionsAsync, keyed by user Id instead
            // of group Id.
            var permissions = await server.GetUserPermissionsAsync(user.Id, channel.Id);
            if (permissions.List != null)
            {
                foreach (var permission in permissions.List)
                {
                    switch (permission)
                    {
                        case "Ptz":
                            list.Add(Permission.Ptz);
                            break;
                        case "PtzPresets":
                            list.Add(Permission.PtzPresets);
                            break;
                        case "LiveVideo":
                            list.Add(Permission.LiveVideo);
                            break;
                        case "ArchiveVideo":
                            list.Add(Permission.ArchiveVideo);
                            break;
                    }
                }
            }

            response.Value = list;

            response.Error = ConvertUserManagementError(permissions.Error, permissions.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> AddUserPermissionAsync(IUser user, Permission permission, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            // Same array convention as the group permission methods: the first array for adding,
            // the second for removing.
            var result = await server.UpdateUserPermissionsAsync(user.Id, new string[] { permission.ToString("g") }, null, channel.Id);

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        internal async Task<UserManagementResponse<IUserManagementObject>> RemoveUserPermissionAsync(IUser user, Permission permission, IChannel channel)
        {
            var server = _client.GetMainServer();
            if (server == null)
                return null;

            UserManagementResponse<IUserManagementObject> response = new UserManagementResponse<IUserManagementObject>();

            var result = await server.UpdateUserPermissionsAsync(user.Id, null, new string[] { permission.ToString("g") }, channel.Id);

            response.Error = ConvertUserManagementError(result.Error, result.ErrorText);

            return response;
        }

        /// <summary>
        /// Every server-backed method dereferences the client, so it must not be null.
        /// </summary>
        internal UserManagement(VmsClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Only the exact code "0x0" maps to None. Anything else, including null, another spelling
        /// such as "0x00" or a real error code, becomes Unknown. The message passes through
        /// unchanged, so it may be null, or hold text even on success.
        /// </summary>
        private UserManagementError ConvertUserManagementError(string code, string message)
        {
            var type = UserManagementErrorType.Unknown;

            if (code == "0x0")
                type = UserManagementErrorType.None;
            else
                type = UserManagementErrorType.Unknown;

            return new UserManagementError
            {
                Type = type,
                Message = message
            };
        }
    }
}
