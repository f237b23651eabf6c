/*
 * Event arguments carrying the search request that was cancelled; construction and reassignment
 * are limited to this assembly.
 */
using System;

namespace Vms.Client
{
	public class ExternalServiceSearchRequestCancelledEventArgs : EventArgs
	{
		public IExternalServiceSearchRequest SearchRequest
		{
			get;
			internal set;
		}

		internal ExternalServiceSearchRequestCancelledEventArgs(IExternalServiceSearchRequest cancelledRequest)
		{
			SearchRequest = cancelledRequest;
		}
	}
}
