using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vms.Client
{
    

    /// <summary>
    /// Users and groups made here exist only locally until SaveAsync is called on them.
    /// </summary>
    public interface IUserManagement
    {
        /// <summary>
        /// Create a new unsaved user
        /// </summary>
        IUser CreateUser();

        /// <summary>
        /// A collection of users and user groups
        /// </summary>
        Task<UserManagementResponse<IEnumerable<IUserLink>>> GetUserLinksAsync();

        /// <summary>
        ///  A collection of users
        /// </summary>
        Task<UserManagementResponse<IEnumerable<IUser>>> GetUsersAsync();

        /// <summary>
        ///  Get a user under this Id
        /// </summary>
        Task<UserManagementResponse<IUser>> GetUserAsync(int Id);

        /// <summary>
        /// Create a new unsaved user group
        /// </summary>
        IUserGroup CreateUserGroup();

        /// <summary>
        /// A collection of user groups
        /// </summary>
        Task<UserManagementResponse<IEnumerable<IUserGroup>>> GetUserGroupsAsync();

        /// <summary>
        /// Get a user group by a given Id
        /// </summary>
        Task<UserManagementResponse<IUserGroup>> GetUserGroupAsync(int Id);
    }

    /// <summary>
    /// Common base of users, groups and links; Id identifies the object on the server.
    /// </summary>
    public interface IUserManagementObject
    {
        int Id { get; }
        string Title { get; set; }
    }
}
