/*
 * Holds lists of server, channel and resource objects; each list stays null until set.
 */
using System.Collections.Generic;

namespace HttpApiNetWrapper.HttpApiObjects
{
    internal class UpdatedResources
    {
		public List<ServerImpl> Servers { get; set; }
		public List<ChannelImpl> Channels { get; set; }
		public List<Resource> Resources { get; set; }
	}
}
