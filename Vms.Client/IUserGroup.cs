/*
 * User group contract: saved and deleted through IPreservable, given channel permissions through
 * IPermissible, with members typed as IUserManagementObject so users and groups can both be
 * passed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vms.Common;

namespace Vms.Client
{
    public interface IUserGroup: IPreservable<IUserGroup>, IUserManagementObject, IPermissible
    {
        string Title { get; set; }
        Task< UserManagementResponse<IEnumerable<IUserManagementObject>>> GetMembersAsync();
        Task<UserManagementResponse<IUserManagementObject>> AddMemberAsync(IUserManagementObject userManagementObject);
        Task< UserManagementResponse<IUserManagementObject>> RemoveMemberAsync(IUserManagementObject userManagementObject);
    }
}
