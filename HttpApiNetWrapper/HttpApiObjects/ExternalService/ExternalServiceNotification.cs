namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Base class for service notifications.
    /// </summary>
    public class ExternalServiceNotification
    {
        /// <summary>
        /// Kind of notification, used to choose how the rest of the payload is read.
        /// </summary>
        public NotificationKind Type { get; set; }
    }
}
