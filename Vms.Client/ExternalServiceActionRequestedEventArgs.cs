/*
 * Event arguments carrying one external-service action request; only code in this assembly can
 * construct it or reassign it.
 */
using System;

namespace Vms.Client
{
	public class ExternalServiceActionRequestedEventArgs : EventArgs
	{
		public IExternalServiceActionRequest ActionRequest
		{
			get;
			internal set;
		}

		internal ExternalServiceActionRequestedEventArgs(IExternalServiceActionRequest actionRequest)
		{
			ActionRequest = actionRequest;
		}
	}
}
