/*
 * Registers an external service with the server, keeps a session with it open from a thread-pool
 * worker, and carries requests and events both ways. Connect starts ThreadProc, which repeats
 * ThreadProcImpl: register when needed, connect with retries, open a NotificationManager whose
 * requests are re-raised as this class's events, then push events queued by PushEvent until
 * termination or a notification drop. Connect waits for the ThreadContext signals set by the
 * worker. _sync guards the event queue, _connecting and the swap of _terminationHandle; the
 * assigned id lives in _apiConfig.
 */
using HttpApiNetWrapper.ApiObjects.ExternalServices;
using HttpApiNetWrapper.EmbeddedHelpers;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using _Service = HttpApiNetWrapper.HttpApiObjects.ExternalService.ExternalServiceConnectResponse;


namespace HttpApiNetWrapper.ExternalServices
{
    public class ExternalService : ISomethingWithGenericLog
    {
        private readonly Config _config;
        private readonly HttpApiConfig _apiConfig;
        /// <summary>
        /// Called after a registration with the config that now holds the new id.
        /// </summary>
        private readonly EventHandler<HttpApiConfig> _configUpdater;
        private readonly ExternalServiceRegistrationMessage _registrationMessage;
        private readonly HttpClient _httpClient;
        private readonly CallbackDispatcher _dispatcher;

        /// <summary>
        /// True from the start of Connect until its wait ends, so overlapping Connect calls start
        /// only one worker.
        /// </summary>
        private bool _connecting;

        #region Classes
        public class ConnectedEventArgs : EventArgs
        {
            public _Service ConnectResponse;
            public ConnectedEventArgs(_Service arg) { ConnectResponse = arg; }
        }
        /// <summary>
        /// UnsentEvents is null when a connect attempt fails, and holds the events not yet pushed
        /// when a session ends.
        /// </summary>
        public class DisconnectedEventArgs : EventArgs
        {
            public Queue<EventDataImpl> UnsentEvents;
            public DisconnectedEventArgs(Queue < EventDataImpl> arg) { UnsentEvents = arg; }
        }
        public class RegisteredEventArgs : EventArgs
        {
            public int Id { get; internal set; }
        }
        public class ReportEventArgs : EventArgs
        {
            public ReportRequestNotification Notification;
            public SearchResponse Response;
        }
        public class SearchCancelledEventArgs : EventArgs
        {
            public SearchCancelNotification Notification { get; set; }
        }
        public class UnregisteredEventArgs
        {

        }
        public class TerminatedEventArgs
        {

        }
        /// <summary>
        /// Made once per Connect and shared with its worker; the auto-reset events tell Connect
        /// whether the worker connected or failed, and TerminationHandle stays the handle of that
        /// one Connect.
        /// </summary>
        private class ThreadContext
        {
            public readonly AutoResetEvent ConnectedEvent = new AutoResetEvent(false);
            public readonly AutoResetEvent ErrorEvent = new AutoResetEvent(false);
            public ManualResetEvent TerminationHandle;
        }
        /// <summary>
        /// The constructor also reads Factory and MaybeLog from this object.
        /// </summary>
        public class Config : CanBeConfiguredFromFactory
        {
            public HttpApiConfig ApiConfig { get; }
            public ExternalServiceRegistrationMessage RegistrationMessage { get; }
            public CallbackDispatcher Dispatcher { get; }
            public EventHandler<HttpApiConfig> ConfigUpdater { get; }

            public Config(HttpApiConfig cf, ExternalServiceRegistrationMessage m, CallbackDispatcher d, EventHandler<HttpApiConfig> configUpdater = null)
            {
                ApiConfig = cf;
                RegistrationMessage = m;
                Dispatcher = d;
                ConfigUpdater = configUpdater;
            }
        }
        public class ActionEventArgs : EventArgs
        {
            public ActionRequestNotification Notification;
            public ActionResponse Response;
        }
        public class SearchEventArgs : EventArgs
        {
            public SearchRequestNotification Notification;
            public SearchResponse Response;
        }
        #endregion Classes


        /// <summary>
        /// Also the pause between sessions in ThreadProc, so a dropped session is tried again about
        /// 15 s later.
        /// </summary>
        internal const int ConnectTimeoutMs = 15000;
        private const int EventBufferLimit = 100;

        /// <summary>
        /// Read live from _apiConfig, so it is zero until the service is registered and again after
        /// UnregisterAsync.
        /// </summary>
        public UInt32 Id => _apiConfig.ExternalServiceId;

        public event AsyncEventHandler<RegisteredEventArgs>             Registered;
        public event AsyncEventHandler<UnregisteredEventArgs>           Unregistered;
        public event AsyncEventHandler<ConnectedEventArgs>              OnConnected;
        public event AsyncEventHandler<DisconnectedEventArgs>           Disconnected;
        public event AsyncEventHandler<SearchEventArgs>                 OnServiceSearchRequest;
        public event AsyncEventHandler<ReportEventArgs>                 ServiceReportRequest;
        public event AsyncEventHandler<SearchCancelledEventArgs>        ServiceSearchCancelledRequest;
        public event AsyncEventHandler<ActionEventArgs>                 OnServiceActionRequest;
        public event AsyncEventHandler<TerminatedEventArgs>             Terminated;

        public object UserObject { get; set; }

        IGenericLog ISomethingWithGenericLog.DefaultLog { get => DefaultLog; }

        private readonly IGenericLog DefaultLog;

        private readonly object _sync = new object();
        /// <summary>
        /// Filled by PushEvent on any thread and drained by the worker, always under _sync;
        /// _queHandle wakes the worker.
        /// </summary>
        private readonly Queue<EventDataImpl> _eventQue = new Queue<EventDataImpl>();
        private readonly AutoResetEvent _queHandle = new AutoResetEvent(false);
        /// <summary>
        /// Replaced with a fresh handle by every Connect; Terminate sets whichever one is current.
        /// </summary>
        private ManualResetEvent _terminationHandle = new ManualResetEvent(false);

        public ExternalService(Config config)
        {
            _config             = config;
            DefaultLog          = config.MaybeLog;
            _apiConfig          = config.ApiConfig;
            _registrationMessage = config.RegistrationMessage;
            _dispatcher         = config.Dispatcher;
            _configUpdater      = config.ConfigUpdater;
            // With a factory, the client comes from its shared manager; otherwise one is made from
            // this server's config.
            _httpClient         = _config.Factory != null ? _config.Factory.GetHttpClientManager().GetHttpClientForServer(_apiConfig, false) : Helpers.CreateHttpClientForServer(_apiConfig);
        }

        public void Terminate()
        {
            DefaultLog.Debug(LF2.Func(this, 5));
            // This ends the current session's wait through index 1 and the ThreadProc do-while,
            // after which Terminated is raised. The handle stays set, so only a new Connect can
            // start another session.
            _terminationHandle.Set();
        }

        /// <summary>
        /// Callable from any thread, since the queue is touched only under _sync; the event is sent
        /// later by the worker of a connected session, never here.
        /// </summary>
        public void PushEvent(EventDataImpl edi)
        {
            bool bExceedsLimit = false;
            lock(_sync)
            {
                // Events beyond 100 are dropped, not queued, and the caller gets an exception
                // after the signal.
                if (_eventQue.Count >= EventBufferLimit)
                {
                    bExceedsLimit = true;
                }
                else
                {
                    _eventQue.Enqueue(edi);
                }
            }
            // The handle is set even when the event is rejected, so the sender still flushes what
            // is already queued.
            _queHandle.Set();
            // The limit counts only events the worker has not yet drained; once drained they no
            // longer count.
            if (bExceedsLimit) throw new Exception(LF2.Func_($"Event queue is full ({EventBufferLimit})"));
        }

        /// <summary>
        /// Returns once the worker reports connected; on timeout, session setup error or
        /// termination it raises Disconnected and throws.
        /// </summary>
        public async Task Connect(ExternalServiceRegistrationMessage esi = null)
        {
            ManualResetEvent oldTerminationHandle = null;
            ManualResetEvent currentTerminationHandle = null;

            lock (_sync)
            {
                // A second Connect while one is pending returns at once without waiting for the
                // result.
                if (_connecting) return;

                _connecting = true;
                oldTerminationHandle = _terminationHandle;
                currentTerminationHandle = _terminationHandle = new ManualResetEvent(false);
            }
            // Setting the previous handle stops any earlier connect thread and session before the
            // new one starts.
            oldTerminationHandle?.Set();

            var ctx = new ThreadContext { TerminationHandle = currentTerminationHandle };
            ThreadPool.QueueUserWorkItem(ThreadProc, ctx);               // Connect thread

            try
            {
            // WaitAny blocks a thread, so the wait runs on the thread pool rather than the
            // caller's thread; a result of 0 returns normally.
            await Task.Run(async () =>
            {
                // Index 0 means connected, 1 an error in the session setup, 2 termination. Only a
                // timeout or one of these ends the wait, after which Disconnected is raised and
                // the call throws.
                int handle = WaitHandle.WaitAny(new WaitHandle[] { ctx.ConnectedEvent, ctx.ErrorEvent, currentTerminationHandle }, ConnectTimeoutMs);
                if (handle == WaitHandle.WaitTimeout)
                {
                    await this.InvokeHandlerEx(Disconnected, new DisconnectedEventArgs(null));
                    throw new Exception($"{nameof(ExternalService)} connection attempt timed out after {ConnectTimeoutMs / 1000} seconds");
                }
                else if (1 == handle)
                {
                    await this.InvokeHandlerEx(Disconnected, new DisconnectedEventArgs(null));
                    throw new Exception($"Error connecting {nameof(ExternalService)}");
                }
                else if (2 == handle)
                {
                    await this.InvokeHandlerEx(Disconnected, new DisconnectedEventArgs(null));
                    throw new Exception($"{nameof(ExternalService)} connection attempt terminated");
                }
            });
            }
            finally
            {
                // Also after any of the three throws above, so a later Connect can try again.
                lock (_sync) { _connecting = false; }
            }
        }

        public async Task SetTitleAsync(string title)
        {
            // The title is escaped for the query; any reply other than 204 throws.
            await SendExternalServiceRequest($"/setExternalServiceTitle?id={_apiConfig.ExternalServiceId}&title={Uri.EscapeDataString(title)}", HttpStatusCode.NoContent);
        }

        public async Task<bool> IsRegisteredAsync()
        {
            bool bResult = false;

            // An id of zero means not registered, and the server is not asked.
            if (_apiConfig.ExternalServiceId > 0)
            {
                // The server answers with a JSON boolean; any status other than 200 throws.
                using (var response = await SendExternalServiceRequest($"/isExternalServiceRegistered?id={_apiConfig.ExternalServiceId}", HttpStatusCode.OK))
                {
                    bResult = JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
                }
            }

            return bResult;
        }

        public async Task RegisterAsync()
        {
            if (_apiConfig.ExternalServiceId <= 0)
            {
                // Null properties are left out of the JSON body, and the X-Known-Type header
                // carries the registration message's Guid. Nothing is sent when an id is already
                // set.
                var postData = JsonConvert.SerializeObject(_registrationMessage, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                using (var register_resp = await SendExternalServiceRequest($"/registerExternalService", HttpStatusCode.OK, postData, new string[][] { new string[] { "X-Known-Type", _registrationMessage.Guid } }))
                {
                    // The server replies with the new id as plain text; zero raises no Registered
                    // event.
                    _apiConfig.ExternalServiceId = uint.Parse(await register_resp.Content.ReadAsStringAsync());
                    if (_apiConfig.ExternalServiceId > 0)
                    {
                        // The id is cast to int for the event args.
                        await this.InvokeHandlerEx(Registered, new RegisteredEventArgs { Id = (int)_apiConfig.ExternalServiceId });
                    }
                }
            }
        }

        public async Task UnregisterAsync()
        {
            if (_apiConfig.ExternalServiceId > 0)
            {
                // The session loop is stopped before the service is removed on the server.
                Terminate();
                using (await SendExternalServiceRequest($"/unregisterExternalService?id={_apiConfig.ExternalServiceId}", HttpStatusCode.NoContent))
                {
                    // Resetting the id makes the next session register anew, since
                    // IsRegisteredAsync then returns false without asking the server.
                    _apiConfig.ExternalServiceId = 0;
                    await this.InvokeHandlerEx(Unregistered, new UnregisteredEventArgs());
                }
            }
        }

        public async Task UpdateSearchCriteria(uint version, IEnumerable<IExternalEventSearchCriteria> criteria)
        {
            // The version is sent with the criteria; the server must reply 204 or this throws.
            string postData = JsonConvert.SerializeObject(new ExternalServiceSearchCriteriaUpdate { SearchCriteriaDataVersion = version, SearchCriteria = criteria });
            using (await SendExternalServiceRequest($"/updateExternalServiceSearchCriteria?id={_apiConfig.ExternalServiceId}", HttpStatusCode.NoContent, postData))
            {
                DefaultLog.Debug(LF2.Func_(this, $"version: {version}"));
            }
        }

        /// <summary>
        /// async void: exceptions from the final event raise or the log calls after the loop are
        /// not caught here.
        /// </summary>
        private async void ThreadProc(object o)
        {
            var ctx = (ThreadContext)o;
            // Each pass runs one whole session; when it ends, normally or by an exception, the
            // worker waits up to ConnectTimeoutMs for termination and otherwise starts another
            // session.
            do
            {
                try
                {
                    await ThreadProcImpl(o);
                }
                catch (Exception exception)
                {
                    // A failed registration or connect ends the caller's wait at once.
                    ctx.ErrorEvent.Set();
                    await this.InvokeHandlerEx(Disconnected, new DisconnectedEventArgs(null));
                    // Failures are logged by their innermost exception, and the loop goes on to
                    // the termination wait as after a normal session end.
                    DefaultLog.Error(Helpers.MostInnerException(exception));
                }
            }
            // The handle of this connect, not the field that a later Connect replaces.
            while (ctx.TerminationHandle.WaitOne(ConnectTimeoutMs) == false);

            // Raised once, only after this Connect's termination handle is set.
            await this.InvokeHandlerEx(Terminated, new TerminatedEventArgs());

            DefaultLog.Trace(LF2.Func_(this, "Exiting"));
        }

        private async Task ThreadProcImpl(object o)
        {
            var ctx = (ThreadContext)o;
            _Service _externalServiceConnectResponse = null;

            // A new id is obtained only when the id is zero, since RegisterAsync skips an id above
            // zero; _configUpdater is called whenever this check returns false.
            if (await IsRegisteredAsync() == false)
            {
                await RegisterAsync();
                // The caller can persist the id the server assigned so the next start reuses it.
                _configUpdater?.Invoke(this, _apiConfig);          // Update server configuration with assigned extsrc Id
                DefaultLog.Debug(LF2.Func_(this, $"{_apiConfig} - Registered service id {C.Bold(_apiConfig.ExternalServiceId)}"));
            }

            // Try connect
            //
            for (int i = 0; i < 60; ++i)
            {
                // At most 60 tries with a 250 ms wait before each, about 15 s, the same as
                // ConnectTimeoutMs. Termination during the wait leaves the response null and ends
                // in the "Unexpected error" exception.
                if (ctx.TerminationHandle.WaitOne(250)) break;

                // This overload does not check the status, so a 500 can be inspected below.
                using (var resp = await SendExternalServiceInstanceRequest($"/connectExternalService"))
                {
                    if (HttpStatusCode.InternalServerError == resp.StatusCode && resp.Headers.Contains("X-VMS-Error"))
                    {
                        var err = resp.Headers.GetValues("X-VMS-Error").FirstOrDefault();
                        if (err != null)
                        {
                            // The header holds a hexadecimal code; text that is not hexadecimal
                            // makes Convert throw FormatException, which fails this session.
                            var code = Convert.ToUInt32(err, 16);
                            // Only this one server error code is retried after a 250 ms pause; any
                            // other coded 500 aborts the attempt and the outer loop tries again
                            // later.
                            if (0x81360058 != code) throw new Exception("InternalServerError");
                            if (ctx.TerminationHandle.WaitOne(250)) break;
                            else continue;
                        }
                    }

                    // ..another HTTP error
                    if (HttpStatusCode.OK != resp.StatusCode) throw new Exception($"err - HTTP {resp.StatusCode}");

                    string json_connect_resp = await resp.Content.ReadAsStringAsync();
                    // The connect response supplies the push token for events and is passed whole
                    // to the notification manager.
                    _externalServiceConnectResponse = JsonConvert.DeserializeObject<_Service>(json_connect_resp);
                    DefaultLog.Debug(LF2.Func_(this, $"'{_externalServiceConnectResponse.Title}' connected"));
                    DefaultLog.Debug(LF2.Func_(this, $"Try {C.Bold($"#{i + 1}")}"));
                    break;
                }
            }

            if (_externalServiceConnectResponse == null)
            {
                throw new Exception("Unexpected error");
            }

            // Local to this session; events drained from _eventQue stay here until pushed.
            var unsentItems = new Queue<EventDataImpl>();
            // Created before the notification manager, so its finally runs last and it is
            // terminated after the notification manager.
            var eventPushManager = new EventPushManager(new EventPushManager.Config { _config.Factory, _apiConfig, _externalServiceConnectResponse.PushToken });
            try
            {
                var notificationManager = new NotificationManager(new NotificationManager.Config { _config.Factory, _apiConfig, _externalServiceConnectResponse });
                try
                {
                    // Set only by the OnDisconnected handler below; it is index 2 of the session
                    // wait.
                    var notificationErrorHandle = new AutoResetEvent(false);

                    notificationManager.OnSearch += HandleSearch;
                    notificationManager.Report += HandleReport;
                    notificationManager.OnAction += HandleAction;
                    notificationManager.SearchCancelled += HandleSearchCancelled;

                    // A notification drop unsubscribes that manager and ends the wait loop through
                    // handle index 2.
                    notificationManager.OnDisconnected += (s, e) =>
                    {
                        var raisingNotificationManager = (NotificationManager)s;
                        raisingNotificationManager.Unsubscribe();
                        notificationErrorHandle.Set();
                        return Task.FromResult(false);
                    };

                    // If this throws, the catch below sets ErrorEvent, so a waiting Connect fails
                    // at once instead of waiting out its timeout.
                    await notificationManager.Connect();

                    // Connect is told of success only after notifications are connected, so
                    // Connect returns only once requests can arrive.
                    ctx.ConnectedEvent.Set();
                    await this.InvokeHandlerEx(OnConnected, new ConnectedEventArgs(_externalServiceConnectResponse.CreateCopy()));

                    int handle;
                    while (true)
                    {
                        // The 10 s timeout only re-enters the loop; nothing else happens on it.
                        handle = WaitHandle.WaitAny(new WaitHandle[] { _queHandle, ctx.TerminationHandle, notificationErrorHandle }, 10 * 1000);
                        // Draining into unsentItems under _sync and pushing outside it lets
                        // PushEvent keep queueing while a slow push runs.
                        if (0 == handle)
                        {
                            // Que event ready
                            lock (_sync)
                            {
                                while (_eventQue.Count > 0) unsentItems.Enqueue(_eventQue.Dequeue());
                                _eventQue.Clear();
                            }

                            // Events left after a failed push wait in unsentItems until a later
                            // PushEvent sets _queHandle again, or are handed to Disconnected when
                            // the session ends.
                            while (unsentItems.Count > 0)
                            {
                                try
                                {
                                    // Peek then Dequeue keeps the event at the head if the push
                                    // throws, and the break keeps the order.
                                    eventPushManager.PushEvent(unsentItems.Peek());
                                    unsentItems.Dequeue();
                                }
                                catch (Exception exception)
                                {
                                    DefaultLog.Error(exception);
                                    break;
                                }
                            }
                        }
                        else if (1 == handle || 2 == handle)
                        {
                            // Terminate
                            if(1 == handle) DefaultLog.Debug(LF2.Func_(this, $"{_apiConfig} - terminating"));
                            else DefaultLog.Debug(LF2.Func_(this, $"{_apiConfig} - notificationErrorHandle"));
                            // Leaving the loop runs the finally blocks, which terminate
                            // notifications and then event pushing before Disconnected is raised.
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    DefaultLog.Error(exception);
                    // Errors here are logged and not rethrown, so the session still ends with
                    // Disconnected carrying the unsent events.
                    ctx.ErrorEvent.Set();
                }
                finally
                {
                    try
                    {
                        // Termination errors are only logged, so the push manager is still
                        // terminated afterwards.
                        notificationManager.Terminate();
                    }
                    catch (Exception exception)
                    {
                        DefaultLog.Error(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                DefaultLog.Error(exception);
                // Reached when creating the notification manager fails; the push manager is still
                // terminated in the finally.
                ctx.ErrorEvent.Set();
            }
            finally
            {
                try
                {
                    eventPushManager.Terminate();
                }
                catch (Exception exception)
                {
                    DefaultLog.Error(exception);
                }
            }

            // Events not pushed during this session are handed to Disconnected; the next session
            // starts with an empty local queue.
            await this.InvokeHandlerEx(Disconnected, new DisconnectedEventArgs(unsentItems));
        }

        /// <summary>
        /// These handlers pass the same args object on, so whatever a handler sets on it, such as
        /// Response, is seen by the notification manager that raised it.
        /// </summary>
        private async Task HandleSearch(object sender, SearchEventArgs args)
        {
            await this.InvokeHandlerEx(OnServiceSearchRequest, args);
        }

        private async Task HandleReport(object sender, ReportEventArgs args)
        {
            await this.InvokeHandlerEx(ServiceReportRequest, args);
        }

        private async Task HandleSearchCancelled(object sender, SearchCancelledEventArgs args)
        {
            await this.InvokeHandlerEx(ServiceSearchCancelledRequest, args);
        }

        private async Task HandleAction(object sender, ActionEventArgs args)
        {
            await this.InvokeHandlerEx(OnServiceActionRequest, args);
        }

        // Add HTTP Target methods

        public async Task AddTarget(UInt32 channel)
        {
            // Target calls use the instance URI rather than the API URI and throw unless the reply
            // is 204; the response is disposed at once, serving only as a success check.
            using (await SendExternalServiceInstanceRequest($"/addTarget?targetId={channel}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{channel}"));
            }
        }

        public async Task RemoveTarget(UInt32 channel)
        {
            using (await SendExternalServiceInstanceRequest($"/removeTarget?targetId={channel}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{channel}"));
            }
        }

        // Add HTTP Target event methods

        public async Task AddTargetEvent(string type, string title)
        {
            // Type and title are escaped before they go into the query.
            using (await SendExternalServiceInstanceRequest($"/addTargetEvent?type={Uri.EscapeDataString(type)}&title={Uri.EscapeDataString(title)}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{type}, {title}"));
            }
        }

        public async Task RemoveTargetEvent(string type)
        {
            using (await SendExternalServiceInstanceRequest($"/removeTargetEvent?type={Uri.EscapeDataString(type)}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{type}"));
            }
        }

        // Add HTTP Target action methods

        public async Task AddTargetAction(string id, string title)
        {
            using (await SendExternalServiceInstanceRequest($"/addTargetAction?id={Uri.EscapeDataString(id)}&title={Uri.EscapeDataString(title)}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{id}, {title}"));
            }
        }

        public async Task RemoveTargetAction(string id)
        {
            using (await SendExternalServiceInstanceRequest($"/removeTargetAction?id={Uri.EscapeDataString(id)}", HttpStatusCode.NoContent))
            {
                DefaultLog.Debug(LF2.Func_(this, $"{id}"));
            }
        }

        // Messaging
        private async Task<HttpResponseMessage> SendExternalServiceRequest(string location, HttpStatusCode expected_result, string post_data = null, string[][] additional_headers = null)
        {
            // Prefixed with the service API URI; the caller owns the returned response and must
            // dispose it.
            var uri = new Uri(_apiConfig.PrependWithExternalServiceApiUri(location));
            HttpRequestMessage request = CreateRequest(uri, post_data, additional_headers);
            var resp = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Any status other than the expected one disposes the response and throws.
            if(resp.StatusCode != expected_result) { resp.Dispose(); throw new Exception($"{this} - Request failed ({resp.StatusCode})"); }
            return resp;
        }

        /// <summary>
        /// Adds a status check to the overload below: an unexpected status disposes the response
        /// and throws.
        /// </summary>
        private async Task<HttpResponseMessage> SendExternalServiceInstanceRequest(string location, HttpStatusCode expected_result, string postData = null, string[][] additionalHeaders = null)
        {
            var resp = await SendExternalServiceInstanceRequest(location, postData, additionalHeaders);
            if(resp.StatusCode != expected_result) { resp.Dispose(); throw new Exception($"{this} - Request failed ({resp.StatusCode})"); }
            return resp;
        }

        /// <summary>
        /// This overload returns any status, so the connect loop can inspect 500 responses itself.
        /// </summary>
        private async Task<HttpResponseMessage> SendExternalServiceInstanceRequest(string location, string postData = null, string[][] additionalHeaders = null)
        {
            // Prefixed with the service instance URI; ResponseHeadersRead returns as soon as the
            // headers arrive, before the body is read.
            var uri = new Uri(_apiConfig.PrependWithExternalServiceInstanceUri(location));
            HttpRequestMessage request = CreateRequest(uri, postData, additionalHeaders);
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        /// <summary>
        /// StringContent with no encoding given sends the body as UTF-8 text/plain.
        /// </summary>
        private HttpRequestMessage CreateRequest(Uri uri, string postData = null, string[][] additionalHeaders = null)
        {
            // A body turns the request into a POST; with no body it is a GET.
            var request = postData == null ? new HttpRequestMessage(HttpMethod.Get, uri) : new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(postData) };

            if (additionalHeaders != null)
            {
                foreach (var h in additionalHeaders)
                {
                    // Each inner array must hold a name at 0 and a value at 1.
                    request.Headers.Add(h[0], h[1]);
                }
            }

            return request;
        }

        /// <summary>
        /// Appears in the request failure messages.
        /// </summary>
        public override string ToString() => $"({nameof(ExternalService)}) {_apiConfig}";
    }
}
