/*
 * Result object holding one flag that only this assembly can set.
 */
namespace Vms.Client
{
	public class IsRegisteredResponse
	{
		public bool IsRegistered
		{
			get;
			internal set;
		}
	}
}
