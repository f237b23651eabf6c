/*
 * Wraps one action notification from the wrapper service. Cookie and ActionData read through to
 * the notification, EventTime, EventId and ActionId are converted once in the constructor, and
 * Finish completes the wrapper's response.
 */
using System;
using HttpApiNetWrapper.ExternalServices;
using WrapperExternalService = HttpApiNetWrapper.ExternalServices.ExternalService;

namespace Vms.Client
{
    internal class ExternalServiceActionRequest: IExternalServiceActionRequest
    {
        private readonly WrapperExternalService.ActionEventArgs _actionEventArgs;

        public int Cookie => _actionEventArgs.Notification.Request.Cookie;

        public DateTime EventTime { get; private set; }
        public int EventId { get; private set; }
        public int ActionId { get; private set; }
        public string ActionData => _actionEventArgs.Notification.Request.ActionData;

        public void Finish()
        {
            _actionEventArgs.Response.Finish();
        }

        internal ExternalServiceActionRequest(WrapperExternalService.ActionEventArgs e)
        {
            _actionEventArgs = e;

            // The DateTime(long) constructor treats the value as a tick count of 100 ns units from
            // the start of year 1, not as Unix or OLE time.
            this.EventTime = new DateTime((long)e.Notification.Request.EventTime);
            this.EventId = (int)_actionEventArgs.Notification.Request.EventSourceId;
            this.ActionId = (int)_actionEventArgs.Notification.Request.ActionId;
        }
    }
}
