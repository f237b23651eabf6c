/*
 * Minimal user link with an id settable only in this assembly and a public title.
 */
namespace Vms.Client
{
	internal class UserLink : IUserLink
	{
		#region IUserLink properties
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
		#endregion IUserLink properties
	}
}
