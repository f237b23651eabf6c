namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Represents an action request notification to an external service.
    /// </summary>
    public class ActionRequestNotification : 
        ExternalServiceNotification
    {
        /// <summary>
        /// Action request.
        /// </summary>
        public ActionRequest Request { get; set; }

        /// <summary>
        /// Container for the action request.
        /// </summary>
        public class ActionRequest
        {
            /// <summary>
            /// A cookie for identification of the action.  Not actually used.
            /// </summary>
            public int Cookie { get; set; }
            /// <summary>
            /// Event's timestamp.
            /// </summary>
            public double EventTime { get; set; }
            /// <summary>
            /// Event's resource id.  Normally mapped to the channel it originates from.
            /// </summary>
            public uint EventSourceId { get; set; }

            /// <summary>
            /// Type of action requested.
            /// </summary>
            public uint ActionId { get; set; }
            /// <summary>
            /// Action name.
            /// </summary>
            public string Action { get; set; }
            /// <summary>
            /// Additional data sent to the notification request.
            /// </summary>
            public string ActionData { get; set; }
        }
    }
}
