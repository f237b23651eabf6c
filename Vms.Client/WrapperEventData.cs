/*
 * Event data backed by a mutable dictionary; GetEventDataDictionary returns that live, initially
 * empty EventDataItems instance.
 */
using System.Collections.Generic;
using HttpApiNetWrapper;

namespace Vms.Client
{
	class WrapperEventData : EventDataImpl
	{
		protected override IEnumerable<KeyValuePair<string, string>> GetEventDataDictionary()
		{
			return EventDataItems;
		}

		public Dictionary<string, string> EventDataItems { get; private set; } = new Dictionary<string, string>();
	}
}
