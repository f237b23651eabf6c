/*
 * Client-side user record that tracks edits and routes every operation to its owning
 * UserManagement. The public properties are editable copies, the internal underscore fields keep
 * the values given at construction, and Changed compares the two. SaveAsync chooses add or update
 * from Id, and each other method passes this user to the matching owner call.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
	internal class User : IUser
	{
		/// <summary>
		/// Baseline values for Changed; the constructor sets each of them together with its
		/// matching property.
		/// </summary>
		internal string _title;
		internal string _fullName;
		internal string _eMail;
		internal string _password;
		internal bool _enabled = true;

		UserManagement _owner;

		#region IUser properties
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

		public string FullName
		{
			get;
			set;
		}

		public string EMail
		{
			get;
			set;
		}

		public string Password
		{
			get;
			set;
		}

		public bool Enabled
		{
			get;
			set;
		}

		public bool Changed
		{
			// Strings compare by value: a user built with title "a" reports true after Title = "b"
			// and false again after Title = "a". The constructor sets no password baseline, so
			// both values start null, and assigning even "" makes Changed true.
			get => _title != Title || _fullName != FullName || _eMail != EMail || _password != Password || _enabled != Enabled;
		}
		#endregion IUser properties


		#region IUser methods
		public async Task<UserManagementResponse<IUser>> SaveAsync()
		{
			if (Id == 0) // New user
			{
				return await _owner.AddUserAsync(this);
			}
			else // Alter user
			{
				return await _owner.UpdateUserAsync(this);
			}
		}

		public async Task<UserManagementResponse<IUser>> DeleteAsync()
		{
			return await _owner.DeleteUserAsync(this);
		}

		public async Task<UserManagementResponse<System.Collections.Generic.IEnumerable<Permission>>> GetPermissionsAsync(IChannel channel)
		{
			return await _owner.GetUserPermissionsAsync(this, channel);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> AddPermissionAsync(Permission permission, IChannel channel)
		{
			return await _owner.AddUserPermissionAsync(this, permission, channel);
		}

		public async Task<UserManagementResponse<IUserManagementObject>> RemovePermissionAsync(Permission permission, IChannel channel)
		{
			return await _owner.RemoveUserPermissionAsync(this, permission, channel);
		}

		public async Task<UserManagementResponse<System.Collections.Generic.IEnumerable<IUserGroup>>> GetUserGroupsAsync()
		{
			return await _owner.GetUserGroupsOfUser(this);
		}
		#endregion IUser methods

		internal User(UserManagement owner) : this(owner, 0, "", "", "", true)
		{
		}

		internal User(UserManagement owner, int id, string title, string fullName, string eMail, bool enabled)
		{
			_owner = owner;

			Id = id;

			Title = _title = title;
			FullName = _fullName = fullName;
			EMail = _eMail = eMail;
			Enabled = _enabled = enabled;
		}
	}
}
