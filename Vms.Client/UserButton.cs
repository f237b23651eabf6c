/*
 * User button bound to a VmsClient. Every property access and click first runs the owner's
 * ThreadCheck, and clicking passes this button to the owner's ActivateAsync.
 */
using System;
using System.Threading.Tasks;
using HttpApiNetWrapper;

namespace Vms.Client
{
	class UserButton : IUserButton
	{
		int _id;
		string _title;
		int _server;
		readonly VmsClient _owner;

		public int Id
		{
			get
			{
				_owner.ThreadCheck();
				return _id;
			}

			internal set
			{
				_owner.ThreadCheck();
				_id = value;
			}
		}

		public string Title
		{
			get
			{
				_owner.ThreadCheck();
				return _title;
			}

			internal set
			{
				_owner.ThreadCheck();
				_title = value;
			}
		}

		public async Task ClickAsync()
		{
			_owner.ThreadCheck();
			await _owner.ActivateAsync(this);
		}

		/// <summary>
		/// Assigns the fields directly, so construction itself skips ThreadCheck.
		/// </summary>
		internal UserButton(VmsClient owner, ResourceDescriptor resourceDescriptor)
		{
			_owner = owner;
			_id = resourceDescriptor.Id;
			_title = resourceDescriptor.Title;
			_server = resourceDescriptor.Server;
		}
	}
}
