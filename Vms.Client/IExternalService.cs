/*
 * Declares the contract for an external service that registers with the server, connects, watches
 * channels as targets, declares its own event types and actions, and pushes events. It also
 * answers search and action requests that arrive through events. Each lifecycle step (register,
 * connect, disconnect, unregister) has a matching event, and the connected event carries the
 * target ids and target events. Search and action requests are identified by a Cookie and are
 * closed by calling Finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vms.Common;

namespace Vms.Client
{
    public class ExternalServiceRegisteredEventArgs : EventArgs
    {
    }

    public class ExternalServiceConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Both properties can be set only inside this assembly, so subscribers can read them but
        /// cannot assign them.
        /// </summary>
        public IEnumerable<int> TargetIds { get; internal set; }
        public IEnumerable<ITargetEvent> TargetEvents { get; internal set; }
    }

    public class ExternalServiceDisconnectedEventArgs : EventArgs
    {
    }

    public class ExternalServiceUnregisteredEventArgs : EventArgs
    {
    }

    public interface IExternalService
    {
        string Title { get; }
        string ServiceType { get; }
        int Id {get;}
        IEnumerable<SearchCriterion> SearchCriteria { get; set; }

        /// <summary>
        /// Changed pairs with SaveAsync, and SearchCriteria has a public setter, so it can be
        /// edited before saving.
        /// </summary>
        bool Changed { get; }
        Task SaveAsync();
        Task RegisterAsync();
        Task<IsRegisteredResponse> IsRegisteredAsync();
        Task UnregisterAsync();
        Task ConnectAsync();
        void Disconnect();
       
        Task AddTargetAsync(IChannel channel);
        Task RemoveTargetAsync(IChannel channel);
        IList<int> GetTargetIds();
        
        Task<ITargetEvent> CreateTargetEventAsync(string type, string title);
        IList<ITargetEvent> GetTargetEvents();

        Task<ITargetAction> CreateTargetActionAsync(String id, String title);
        IList<ITargetAction> GetTargetActions();

        void PushEvent(EventData eventData);
        
        event EventHandler<ExternalServiceRegisteredEventArgs> ExternalServiceRegistered;
        event EventHandler<ExternalServiceConnectedEventArgs> ExternalServiceConnected;
        event EventHandler<ExternalServiceDisconnectedEventArgs> ExternalServiceDisconnected;
        event EventHandler<ExternalServiceUnregisteredEventArgs> ExternalServiceUnregistered;
        event EventHandler<ExternalServiceSearchRequestedEventArgs> ExternalServiceSearchRequested;
        event EventHandler<ExternalServiceSearchRequestCancelledEventArgs> ExternalServiceSearchRequestCancelled;
        event EventHandler<ExternalServiceActionRequestedEventArgs> ExternalServiceActionRequested;
    }

    public interface IExternalServiceSearchRequest
    {
        /// <summary>
        /// Cookie identifies the request. Results go back through PushResult, Finish ends the
        /// request, and IsCancelled shows whether it was cancelled.
        /// </summary>
        int Cookie { get; }
        IEnumerable<int> TargetIds { get; }
        DateTime FromTime { get; }
        DateTime ToTime { get;}
        IDictionary<string, IEnumerable<string>> SearchCriteria { get;}
        bool IsCancelled { get;}

        void PushResult(EventData eventData);
        void Finish();
    }

    public interface IExternalServiceActionRequest
    {
        int Cookie { get; }
        DateTime EventTime { get; }
        int EventId { get; }
        int ActionId { get; }
        string ActionData { get; }

        void Finish();
    }
}
