namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// External events are sent to subscribers of events.
    /// When the received is registered, it gets the listing
    /// of all the events, then just receives the events/notifications
    /// as they are sent by the server.
    /// </summary>
    public class SubscribedEvent
    {
        /// <summary>
        /// Event's emitter source id.
        /// </summary>
        public uint SourceId { get; set; }

        /// <summary>
        /// Type of event.
        /// </summary>
        public EventKind Event { get; set; }

        /// <summary>
        /// Event's timestamp as an epoch timestamp.
        /// The local time the event has been created,
        /// probably less important as far as events are
        /// concerned.
        /// </summary>
        public ulong Timestamp { get; set; }
    }
}
