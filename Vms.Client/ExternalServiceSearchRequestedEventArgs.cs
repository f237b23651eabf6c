/*
 * Event arguments carrying a newly raised external-service search request, created and set only
 * from inside this assembly.
 */
using System;

namespace Vms.Client
{
	public class ExternalServiceSearchRequestedEventArgs : EventArgs
	{
		public IExternalServiceSearchRequest SearchRequest
		{
			get;
			internal set;
		}

		internal ExternalServiceSearchRequestedEventArgs(IExternalServiceSearchRequest searchRequest)
		{
			SearchRequest = searchRequest;
		}
	}
}
