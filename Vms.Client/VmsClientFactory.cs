using System.Threading;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Entry point for clients; every client is bound to a synchronization context used to raise
    /// its events.
    /// </summary>
    public static class VmsClientFactory
    {
        /// <summary>
        /// Creates <see cref="IVmsClient"/> which uses current synchronization context for
        /// invoke events callbacks. Synchronization context must be set before
        /// this method is invoked.
        /// </summary>
        /// <returns><see cref="IVmsClient"/></returns>
        public static IVmsClient Create()
        {
            var context = SynchronizationContext.Current;

            // Without a context there is nowhere to post event callbacks, so creation fails early.
            if (context == null)
            {
                throw new VmsClientException("cannot run without synchronization context");
            }

            return new VmsClient(SynchronizationContext.Current);
        }

        /// <summary>
        /// Create <see cref="IVmsClient"/>, which uses provided synchronization context
        /// for invoke events callbacks.
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns><see cref="IVmsClient"/></returns>
        public static IVmsClient Create(SynchronizationContext ctx)
        {
            return new VmsClient(ctx);
        }
    }
}
