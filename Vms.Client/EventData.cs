/*
 * Plain data holder pairing a channel and a timestamp with that target's events and key/value
 * data.
 */
using System;
using System.Collections.Generic;

namespace Vms.Client
{
	public class EventData
	{ 
		public IChannel Target { get; set; }
		public DateTime Time { get; set; }
		public IEnumerable<ITargetEvent> TargetEvents { get; set; }
		public IDictionary<string, string> Data { get; set; }
	}
}
