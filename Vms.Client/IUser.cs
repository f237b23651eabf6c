using System.Collections.Generic;
using System.Threading.Tasks;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// None is the default value 0.
    /// </summary>
    public enum SourceType
    {
        None,
        Live,
        Record
    }

    /// <summary>
    /// User
    /// </summary>
    public interface IUser :IPreservable<IUser>, IUserManagementObject, IPermissible
    {
        /// <summary>
        /// User's full name.
        /// </summary>
        string FullName { get; set; }
        /// <summary>
        /// E-mail
        /// </summary>
        string EMail { get; set; }
     
        /// <summary>
        /// User's password.
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// User activity flag.
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Groups the user is involved with.
        /// </summary>
        Task<UserManagementResponse<IEnumerable<IUserGroup>>> GetUserGroupsAsync();
    }
}
