namespace HttpApiNetWrapper
{
    /// <summary>
    /// Made by the factory from its config; nothing else is asked of it.
    /// </summary>
    public class EventSubscriptionManager
    {
        public class Config : CanBeConfiguredFromFactory
        {
        }

        private readonly Config _config;

        public EventSubscriptionManager(Config config)
        {
            _config = config;
        }
    }
}
