/*
 * Client-side user group that mirrors User. It has an editable Title with a baseline copy in
 * _title, and its methods pass this group to the owning UserManagement for saving, deleting,
 * membership and per-channel permissions. Only the title is tracked for changes.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Vms.Client
{
	internal class UserGroup : IUserGroup
	{
		internal string _title;

		UserManagement _owner;

		#region IUserGroup properties
		public int Id
		{
			get;
			internal set;
		}

		public string Title
		{
			get;
			set;
		}

		public bool Changed
		{
			// Only Title is compared; a group built with title "ops" reports true after Title =
			// "dev" and false once Title is set back to "ops".
			get => _title != Title;
		}
		#endregion IUserGroup properties


		#region IUserGroup methods
		public async Task<UserManagementResponse<IUserGroup>> SaveAsync()
		{
			// Id 0 comes from the one-argument constructor, so an unsaved group is added and any
			// other id is updated.
			if (Id == 0) // New user group
			{
				return await _owner.AddUserGroupAsync(this);
			}
			else // Alter user group
			{
				return await _owner.UpdateUserGroupAsync(this);
			}
		}

		public async Task<UserManagementResponse<IUserGroup>> DeleteAsync()
		{
			return await _owner.DeleteUserGroupAsync(this);
		}

		public async Task<UserManagementResponse<System.Collections.Generic.IEnumerable<IUserManagementObject>>> GetMembersAsync()
		{
			return await _owner.GetUserGroupMembersAsync(this);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> AddMemberAsync(IUserManagementObject userManagementObject)
		{
			return await _owner.AddUserGroupMemberAsync(this, userManagementObject);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> RemoveMemberAsync(IUserManagementObject userManagementObject)
		{
			return await _owner.RemoveUserGroupMemberAsync(this, userManagementObject);
		}

		public async Task<UserManagementResponse<System.Collections.Generic.IEnumerable<Permission>>> GetPermissionsAsync(IChannel channel)
		{
			return await _owner.GetUserGroupPermissionsAsync(this, channel);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> AddPermissionAsync(Permission permission, IChannel channel)
		{
			return await _owner.AddUserGroupPermissionAsync(this, permission, channel);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> RemovePermissionAsync(Permission permission, IChannel channel)
		{
			return await _owner.RemoveUserGroupPermissionAsync(this, permission, channel);
		}
		#endregion IUserGroup methods

		/// <summary>
		/// Defaults to id 0 and an empty title, which SaveAsync treats as a new group.
		/// </summary>
		internal UserGroup(UserManagement owner) : this(owner, 0, "")
		{
		}

		internal UserGroup(UserManagement owner, int id, string title)
		{
			_owner = owner;

			Id = id;

			// Setting the property and its baseline together makes Changed start false.
			Title = _title = title;
		}
	}
}
