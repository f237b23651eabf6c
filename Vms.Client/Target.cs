using System.Threading.Tasks;

namespace Vms.Client
{
    /// <summary>
    /// Event type registered by an external service
    /// </summary>
    public interface ITargetEvent
    {
        /// <summary>
        /// Type is the key under which events of this kind are pushed.
        /// </summary>
        string Type { get; }
        string Title { get; }
        /// <summary>
        /// RemoveAsync unregisters this entry from its service.
        /// </summary>
        Task RemoveAsync();
    }

    /// <summary>
    /// Action registered by an external service
    /// </summary>
    public interface ITargetAction
    {
        string Id { get; }
        string Title { get; }
        Task RemoveAsync();
    }
}
