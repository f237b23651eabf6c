/*
 * Adapts a wrapper-library external service to IExternalService. The constructor translates
 * SearchCriterion trees into wrapper criteria, builds the registration message, creates the
 * wrapper service and subscribes to its seven notifications. Calls that change targets, target
 * events, target actions or search criteria await the wrapper first and touch local state only
 * after that succeeds, so a throwing call leaves it as it was. Wrapper notifications update
 * _targetIds, _targetEvents or _searchRequests, then re-raise a public event through the
 * CallbackDispatcher with this service as sender. Changed compares the public SearchCriteria with
 * the snapshot SaveAsync stores after a successful update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpApiNetWrapper;
using HttpApiNetWrapper.ApiObjects.ExternalServices;
using HttpApiNetWrapper.ExternalServices;
using HttpApiNetWrapper.HttpApiObjects;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;
using Newtonsoft.Json.Linq;
using WrapperExternalService = HttpApiNetWrapper.ExternalServices.ExternalService;
using WrapperEventData = HttpApiNetWrapper.EventDataImpl;

namespace Vms.Client
{
    internal class ExternalService: IExternalService
    {
        /// <summary>
        /// Open search requests, matched by cookie. They are added when the wrapper raises a search
        /// request and removed by the request's Finish through RemoveSearchRequest, or by a
        /// cancellation notice.
        /// </summary>
        private readonly List<IExternalServiceSearchRequest> _searchRequests = new List<IExternalServiceSearchRequest>();
        private readonly CallbackDispatcher _dispatcher;
        private readonly HttpApiConfig _config;
        /// <summary>
        /// Local mirror of the server's targets: AddTargetAsync and RemoveTargetAsync edit it, and
        /// each connect replaces it with the server's list.
        /// </summary>
        private readonly IList<int> _targetIds = new List<int>();
        /// <summary>
        /// Target events, looked up by Type, which are rebuilt from the server's event list on
        /// every connect.
        /// </summary>
        private readonly IList<ITargetEvent> _targetEvents = new List<ITargetEvent>();
        /// <summary>
        /// Target actions, looked up by Id; only CreateTargetActionAsync and
        /// RemoveTargetActionAsync change this list.
        /// </summary>
        private readonly IList<ITargetAction> _targetActions = new List<ITargetAction>();
        private ExternalServiceRegistrationMessage _registrationMessage;
        private WrapperExternalService _externalService;

        /// <summary>
        /// Changed compares this against SearchCriteria; the constructor sets both to the same
        /// reference, so a new service starts unchanged.
        /// </summary>
        internal IEnumerable<SearchCriterion> _searchCriteria; // Cached at time of last successfull update of the devices search criteria
        private readonly object _sync = new object();

        internal ExternalService(CallbackDispatcher dispatcher, HttpApiConfig config, string title,
                                 string serviceType, IEnumerable<SearchCriterion> searchCriteria)
        {
            ServiceType = serviceType; // Cannot use title for service type as existing clients would break

            var translatedSearchCriteria = new List<IExternalEventSearchCriteria>();

            // Each criterion is translated recursively through its Members; an unrecognised type
            // throws and the service is not built.
            foreach (var criteria in searchCriteria)
            {
                translatedSearchCriteria.Add(GetWrapperSearchCriterion(criteria));
            }

            _dispatcher = dispatcher;
            _config = config;

            // ServiceType is also sent as the registration Guid, while the title goes only into
            // Title.
            _registrationMessage = new ExternalServiceRegistrationMessage
            {
                Title = title,
                Guid = serviceType,
                SearchCriteria = translatedSearchCriteria
            };

            _externalService = new WrapperExternalService(new WrapperExternalService.Config(_config, _registrationMessage, null, null));

            this.Title = title;
            this.SearchCriteria = _searchCriteria = searchCriteria;

            // Handlers are attached last, after every field they use has been set.
            _externalService.Registered += OnExternalServiceRegistered;
            _externalService.OnConnected += OnExternalServiceConnected;
            _externalService.Disconnected += OnExternalServiceDisconnected;
            _externalService.Unregistered += OnExternalServiceUnregistered;
            _externalService.OnServiceSearchRequest += OnExternalServiceSearchRequested;
            _externalService.ServiceSearchCancelledRequest += OnExternalServiceSearchRequestCancelled;
            _externalService.OnServiceActionRequest += OnExternalServiceActionRequested;
        }

        /// <summary>
        /// The server call comes first, so if it throws the local list keeps the event. Only the
        /// first entry with a matching Type is removed.
        /// </summary>
        internal async Task RemoveTargetEventAsync(ITargetEvent targetEvent)
        {
            await _externalService.RemoveTargetEvent(targetEvent.Type);

            for (var i = 0; i < _targetEvents.Count; ++i)
            {
                if (_targetEvents[i].Type == targetEvent.Type)
                {
                    _targetEvents.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Same order as RemoveTargetEventAsync, matching on Id instead of Type.
        /// </summary>
        internal async Task RemoveTargetActionAsync(ITargetAction targetAction)
        {
            await _externalService.RemoveTargetAction(targetAction.Id);

            for (var i = 0; i < _targetActions.Count; ++i)
            {
                if (_targetActions[i].Id == targetAction.Id)
                {
                    _targetActions.RemoveAt(i);
                    break;
                }
            }
        }

        internal void RemoveSearchRequest(int cookie)
        {
            // The break right after Remove matters: continuing a foreach over a list that has just
            // been modified throws InvalidOperationException.
            foreach (var searchRequest in _searchRequests)
            {
                if (searchRequest.Cookie == cookie)
                {
                    _searchRequests.Remove(searchRequest);
                    break;
                }
            }
        }

        public string Title { get; }

        public string ServiceType { get; private set; }

        /// <summary>
        /// Reads the wrapper's id on each access and narrows it to int.
        /// </summary>
        public int Id => (int)_externalService.Id;

        public IEnumerable<SearchCriterion> SearchCriteria { get; set; }

        /// <summary>
        /// If both are null the criteria are unchanged; if only one is null they are changed.
        /// Otherwise Equals on the collections decides. For types that do not override it, such as
        /// List&lt;T&gt;, that is reference identity. So assigning a new list with the same items
        /// reports changed, while editing the saved instance in place does not.
        /// </summary>
        public bool Changed
        {
            get
            {
                lock (_sync)
                {
                    if (_searchCriteria == null && SearchCriteria != null)
                        return true;

                    if (_searchCriteria != null && SearchCriteria == null)
                        return true;

                    if (_searchCriteria != null && SearchCriteria != null)
                        return !_searchCriteria.Equals(SearchCriteria);

                    return false;
                }
            }
        }

        public async Task SaveAsync()
        {
            var wrapperSearchCriteria = new List<IExternalEventSearchCriteria>();
            IEnumerable<SearchCriterion> saved;

            lock (_sync)
            {
                // The translated collection and the one recorded as saved below are the same
                // instance, even if SearchCriteria is reassigned during the await.
                foreach (var criterion in this.SearchCriteria)
                    wrapperSearchCriteria.Add(GetWrapperSearchCriterion(criterion));

                saved = this.SearchCriteria;
            }

            await _externalService.UpdateSearchCriteria(0, wrapperSearchCriteria);
            // Recorded as saved only once the server took it, so a failed update stays Changed.
            lock (_sync)
                _searchCriteria = saved;
        }

        public async Task RegisterAsync()
        {
            await _externalService.RegisterAsync();
        }

        public async Task<IsRegisteredResponse> IsRegisteredAsync()
        {
            return new IsRegisteredResponse { IsRegistered = await _externalService.IsRegisteredAsync() };
        }

        public async Task UnregisterAsync()
        {
            await _externalService.UnregisterAsync();
        }

        public async Task ConnectAsync()
        {
            await _externalService.Connect(null);
        }

        public void Disconnect()
        {
            _externalService.Terminate();
        }

        /// <summary>
        /// The id is cast to uint for the wrapper; locally it is added only once, so repeated calls
        /// leave a single entry.
        /// </summary>
        public async Task AddTargetAsync(IChannel channel)
        {
            await _externalService.AddTarget((uint)channel.Id);

            if (!_targetIds.Contains(channel.Id))
            {
                _targetIds.Add(channel.Id);
            }
        }

        public async Task RemoveTargetAsync(IChannel channel)
        {
            await _externalService.RemoveTarget((uint)channel.Id);

            // List Remove drops the first match and does nothing if the id is absent.
            _targetIds.Remove(channel.Id);
        }

        public IList<int> GetTargetIds()
        {
            // Returns a copy, so changes made by the caller do not reach the service; the two
            // other getters below do the same.
            return new List<int>(_targetIds);
        }

        /// <summary>
        /// An existing event with the same Type is returned as is, without contacting the server
        /// and ignoring the new title.
        /// </summary>
        public async Task<ITargetEvent> CreateTargetEventAsync(string type, string title)
        {
            for (var i = 0; i < _targetEvents.Count; ++i)
            {
                if (_targetEvents[i].Type == type)
                {
                    return _targetEvents[i];
                }
            }

            // The object is made before the server call but added to the list only after that call
            // succeeds.
            var targetEvent = new TargetEvent(this, type, title);

            await _externalService.AddTargetEvent(targetEvent.Type, targetEvent.Title);

            _targetEvents.Add(targetEvent);

            return targetEvent;
        }

        public IList<ITargetEvent> GetTargetEvents()
        {
            return new List<ITargetEvent>(_targetEvents);
        }

        /// <summary>
        /// Same lookup-then-add order as CreateTargetEventAsync, keyed on Id.
        /// </summary>
        public async Task<ITargetAction> CreateTargetActionAsync(string id, string title)
        {
            for (var i = 0; i < _targetActions.Count; ++i)
            {
                if (_targetActions[i].Id == id)
                {
                    return _targetActions[i];
                }
            }

            var targetAction = new TargetAction(this, id, title);

            await _externalService.AddTargetAction(targetAction.Id, targetAction.Title);

            _targetActions.Add(targetAction);

            return targetAction;
        }

        public IList<ITargetAction> GetTargetActions()
        {
            return new List<ITargetAction>(_targetActions);
        }

        public void PushEvent(EventData eventData)
        {
            var wrapperEventData = new WrapperEventData();

            wrapperEventData.Target = (uint) eventData.Target.Id;
            // Time is converted to UTC and then to an OLE Automation date, a double holding whole
            // days plus the time of day as a fraction.
            wrapperEventData.Time = eventData.Time.ToUniversalTime().ToOADate();

            var eventIdentifiers = new List<string>();

            // When TargetEvents is null, an empty identifier list is sent.
            if (eventData.TargetEvents != null)
            {
                foreach (var targetEvent in eventData.TargetEvents)
                    eventIdentifiers.Add(targetEvent.Type);
            }

            wrapperEventData.EventIdentifiers = eventIdentifiers;

            foreach (var dataItem in eventData.Data)
            {
                // Assignment by key, so a repeated key keeps its last value.
                wrapperEventData.EventDataItems[dataItem.Key] = dataItem.Value;
            }

            _externalService.PushEvent(wrapperEventData);
        }

        /// <summary>
        /// A null Title prints as an empty string.
        /// </summary>
        public override string ToString() => Title ?? "";

        private Task OnExternalServiceRegistered(object serverMonitor, WrapperExternalService.RegisteredEventArgs e)
        {
            // Wrapper handlers return a completed task at once; the public event runs later
            // through the dispatcher, with this service as sender.
            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceRegistered?.Invoke(sndr, new ExternalServiceRegisteredEventArgs());
                },
                this);

            return CompletedTask;
        }

        private Task OnExternalServiceConnected(object serverMonitor, WrapperExternalService.ConnectedEventArgs e)
        {
            // The connect response replaces the local target list entirely.
            _targetIds.Clear();

            foreach (var targetId in e.ConnectResponse.Targets)
            {
                _targetIds.Add((int)targetId);
            }

            // Copies for the event arguments, so handlers see the state at connect time even if
            // the lists change before the dispatcher runs them.
            var tempTargetIds = new List<int>(_targetIds);
            var tempTargetEvents = new List<ITargetEvent>(_targetEvents);

            _targetEvents.Clear();

            // Rebuilds the event list from the server's ids. A known id keeps its object and
            // title, an unknown id gets a new event with an empty title, and local events the
            // server omits are dropped. For example, local A and B with server B and C gives the
            // same B object plus a new C titled "".
            foreach (var eventId in e.ConnectResponse.Events)
            {
                var add = true;

                foreach (var targetEvent in tempTargetEvents)
                {
                    if (eventId == targetEvent.Type)
                    {
                        _targetEvents.Add(targetEvent);
                        add = false;
                        break;
                    }
                }

                if (add)
                {
                    _targetEvents.Add(new TargetEvent(this, eventId, ""));
                }
            }

            tempTargetEvents = new List<ITargetEvent>(_targetEvents);

            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceConnected?.Invoke(
                        sndr,
                        new ExternalServiceConnectedEventArgs
                        {
                            TargetIds = tempTargetIds,
                            TargetEvents = tempTargetEvents
                        });
                }, this);

            return CompletedTask;
        }

        private Task OnExternalServiceDisconnected(object serverMonitor, WrapperExternalService.DisconnectedEventArgs e)
        {
            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceDisconnected?.Invoke(sndr, new ExternalServiceDisconnectedEventArgs());
                },
                this);

            return CompletedTask;
        }

        private Task OnExternalServiceSearchRequested(object sender, WrapperExternalService.SearchEventArgs e)
        {
            var request = new ExternalServiceSearchRequest(e, this);

            // Stored before the event is raised, so a cancellation or Finish arriving later can
            // find it by cookie.
            _searchRequests.Add(request);

            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceSearchRequested?.Invoke(sndr, new ExternalServiceSearchRequestedEventArgs(request));
                },
                this);

            return CompletedTask;
        }

        private Task OnExternalServiceActionRequested(object sender, WrapperExternalService.ActionEventArgs e)
        {
            // Action requests are not tracked in any list, unlike search requests.
            var request = new ExternalServiceActionRequest(e);

            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceActionRequested?.Invoke(sndr, new ExternalServiceActionRequestedEventArgs(request));
                },
                this);

            return CompletedTask;
        }

        private Task OnExternalServiceSearchRequestCancelled(object sender, WrapperExternalService.SearchCancelledEventArgs e)
        {
            IExternalServiceSearchRequest cancelledRequest = null;

            // Matches on the cancelled request's cookie; an unknown cookie raises nothing.
            foreach (var searchRequest in _searchRequests)
            {
                if (searchRequest.Cookie == e.Notification.Request.Cookie)
                {
                    cancelledRequest = searchRequest;
                    break;
                }
            }
            // IsCancelled is set before removal and dispatch, so handlers and any code still
            // holding the request see it as cancelled.
            if (cancelledRequest != null)
            {
                ((ExternalServiceSearchRequest) cancelledRequest).IsCancelled = true;

                _searchRequests.Remove(cancelledRequest);

                _dispatcher.Dispatch(
                    sndr =>
                    {
                        ExternalServiceSearchRequestCancelled?.Invoke(
                            sndr,
                            new ExternalServiceSearchRequestCancelledEventArgs(cancelledRequest));
                    }, this);
            }

            return CompletedTask;
        }


        public Task OnExternalServiceUnregistered(object serverMonitor, WrapperExternalService.UnregisteredEventArgs e)
        {
            _dispatcher.Dispatch(
                sndr =>
                {
                    ExternalServiceUnregistered?.Invoke(sndr, new ExternalServiceUnregisteredEventArgs());
                },
                this);

            return CompletedTask;
        }

        private IExternalEventSearchCriteria GetWrapperSearchCriterion(SearchCriterion searchCriterion)
        {
            SearchCriteriaTypes type;

            // Maps each SearchCriterionType to the wrapper's type; any other value throws.
            switch (searchCriterion.Type)
            {
                case SearchCriterionType.String:
                    type = SearchCriteriaTypes.String;
                    break;
                case SearchCriterionType.Image:
                    type = SearchCriteriaTypes.Image;
                    break;
                case SearchCriterionType.StringList:
                    type = SearchCriteriaTypes.StringList;
                    break;
                case SearchCriterionType.Object:
                    type = SearchCriteriaTypes.Object;
                    break;
                case SearchCriterionType.UnsignedInteger:
                    type = SearchCriteriaTypes.Uint;
                    break;
                default:
                    throw new System.Exception($"Search criterion type's not recognised");
            }

            var wrapperSearchCriterion = new ExternalEventSearchCriteria
            {
                Name = searchCriterion.Name,
                Class = searchCriterion.Class,
                Type = type
            };

            // Options and Members are optional; Members are translated by recursion, so nested
            // criteria keep their structure.
            if (searchCriterion.Options != null)
            {
                wrapperSearchCriterion.Options = searchCriterion.Options.ToArray();
            }

            if (searchCriterion.Members != null)
            {
                foreach (var member in searchCriterion.Members)
                {
                    wrapperSearchCriterion.MemberCollection.Add(GetWrapperSearchCriterion(member));
                }
            }

            return wrapperSearchCriterion;
        }

        public event System.EventHandler<ExternalServiceRegisteredEventArgs> ExternalServiceRegistered;
        public event System.EventHandler<ExternalServiceConnectedEventArgs> ExternalServiceConnected;
        public event System.EventHandler<ExternalServiceDisconnectedEventArgs> ExternalServiceDisconnected;
        public event System.EventHandler<ExternalServiceUnregisteredEventArgs> ExternalServiceUnregistered;
        public event System.EventHandler<ExternalServiceSearchRequestedEventArgs> ExternalServiceSearchRequested;
        public event System.EventHandler<ExternalServiceSearchRequestCancelledEventArgs> ExternalServiceSearchRequestCancelled;
        public event System.EventHandler<ExternalServiceActionRequestedEventArgs> ExternalServiceActionRequested;

        /// <summary>
        /// The one finished task returned by every wrapper handler in this class.
        /// </summary>
        private static Task CompletedTask = Task.FromResult(false);
    }
}
