/*
 * VmsClientException subtype offering a message constructor and a parameterless one.
 */
using Vms.Common;

namespace Vms.Client
{
	public class VideoSourceException : VmsClientException
	{
		public VideoSourceException(string message) : base(message)
		{
		}

		public VideoSourceException()
		{
		}
	}
}
