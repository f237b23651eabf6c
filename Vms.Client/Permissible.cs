/*
 * Per-channel permission contract shared by users and groups: read the permissions held on a
 * channel, or add or remove one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// No explicit values, so Ptz is 0 and ArchiveVideo is 3.
    /// </summary>
    public enum Permission
    {
        Ptz,
        PtzPresets,
        LiveVideo,
        ArchiveVideo
    }
    public interface IPermissible
    {
        Task<UserManagementResponse<IEnumerable<Permission>>> GetPermissionsAsync(IChannel channel);
        Task<UserManagementResponse<IUserManagementObject>> AddPermissionAsync(Permission permission, IChannel channel);
        Task<UserManagementResponse<IUserManagementObject>> RemovePermissionAsync(Permission permission, IChannel channel);
    }
}
