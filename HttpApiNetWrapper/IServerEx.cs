/*
 * Extends the server resource with asynchronous calls to press a user button and to manage users,
 * user groups, group membership and per-channel permissions. Each call returns a task. Adding a
 * user or group yields an add result, while updates, deletes and membership changes yield a plain
 * result, and reads wrap one object or a list. Permissions change by passing separate lists of
 * names to add and to remove for one channel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMemberInSuper.Global

namespace HttpApiNetWrapper
{
    using HttpApiObjects;

    /// <summary>
    /// Provides extended interface for the server in addition to HttpApiObjects.IServer
    /// </summary>
    public interface IServerEx : IServer
    {
        /// <summary>
        /// Activates button 
        /// </summary>
        /// <param name="buttonId">HttpApiObjects.IResource::Id</param>
        Task ActivateUserButtonAsync(int buttonId);

        Task<UserManagementAddResult> AddUserAsync(string title, string fullName, string email, string password, bool enabled);
        Task<UserManagementResult> UpdateUserAsync(int id, string title, string fullName, string email, string password, bool enabled);
        Task<UserManagementResult> DeleteUserAsync(int id);
        Task<UserManagementObject<User>> GetUserAsync(int id);
        /// <summary>
        /// Returns, in a list result, the ids of the groups the given user belongs to.
        /// </summary>
        Task<UserManagementList<int>> GetUserGroupIdsOfUser(int id);

        Task<UserManagementList<UserLink>> GetUserLinksAsync();
        Task<UserManagementList<User>> GetUsersAsync();

        Task<UserManagementAddResult> AddUserGroupAsync(string title);
        Task<UserManagementResult> UpdateUserGroupAsync(int id, string title);
        Task<UserManagementResult> DeleteUserGroupAsync(int id);
        Task<UserManagementObject<UserGroup>> GetUserGroupAsync(int id);

        Task<UserManagementList<UserGroup>> GetUserGroupsAsync();
        /// <summary>
        /// Lists the ids of the members of the given group.
        /// </summary>
        Task<UserManagementList<int>> GetUserGroupMembersAsync(int id);
        Task<UserManagementResult> AddUserGroupMemberAsync(int userGroupId, int memberId);
        Task<UserManagementResult> RemoveUserGroupMemberAsync(int userGroupId, int memberId);

        /// <summary>
        /// Reads the permission names a group holds on the given channel id.
        /// </summary>
        Task<UserManagementList<string>> GetUserGroupPermissionsAsync(int userGroupId, int channelId);
        Task<UserManagementResult> UpdateUserGroupPermissionsAsync(int userGroupId, IEnumerable<string> addPermissions, IEnumerable<string> removePermissions, int channelId);

        Task<UserManagementList<string>> GetUserPermissionsAsync(int userId, int channelId);
        Task<UserManagementResult> UpdateUserPermissionsAsync(int userId, IEnumerable<string> addPermissions, IEnumerable<string> removePermissions, int channelId);
    }
}
