/*
 * Keeps a client session against a set of servers. BeginConnect creates the main server monitor,
 * and the monitor callbacks, which may arrive on other threads, update shared maps of channel
 * descriptors, resource descriptors and user buttons under _sync. _Channels is changed only inside
 * callbacks handed to the CallbackDispatcher, while settings and connect calls must come from the
 * thread that built the client. When a monitor reports resources, ReviewRunningMonitors adds or
 * drops monitors for the other servers listed by the main one, and then the channel snapshot is
 * published. Terminate sets a flag that most handlers check, then disconnects the monitors and
 * terminates every channel created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper;
using Vms.Common;

namespace Vms.Client
{
    class VmsClient : IVmsClient
    {
        /// <summary>
        /// Guards _monitors, _everyChannelEverCreated, _internalChannels, _resourceDescriptors,
        /// _UserButtons and _terminated, which monitor callbacks and the owning thread both touch.
        /// It is a Monitor lock, so CreateMonitor can take it again while ReviewRunningMonitors
        /// already holds it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Monitors keyed by server id. The main one sits under MainServerId, and
        /// ReviewRunningMonitors adds and removes the rest.
        /// </summary>
        internal readonly Dictionary<int, ServerMonitor> _monitors = new Dictionary<int, ServerMonitor>();
        /// <summary>
        /// Channels published to callers, keyed by channel Id and changed only on the dispatcher.
        /// Entries are copied from _internalChannels in OnResourcesUpdatedInternal.
        /// </summary>
        private readonly Dictionary<int, IChannel> _Channels = new Dictionary<int, IChannel>();

        /// <summary>
        /// Latest descriptor per channel Uid as the monitors report it. OnChannelUpdated writes it,
        /// and it is read as a snapshot when channels are published.
        /// </summary>
        private Dictionary<Guid, ChannelDescriptor> _internalChannels { get; set; } = new Dictionary<Guid, ChannelDescriptor>();

        //we need this list because we can't destroy 
        //channels inside our internal wrapper structure
        private readonly List<Channel> _everyChannelEverCreated = new List<Channel> ();

        /// <summary>
        /// User button wrappers keyed by resource Id. Each UserButton resource update rebuilds the
        /// wrapper, and Terminate empties the map.
        /// </summary>
        private readonly Dictionary<int, IUserButton> _UserButtons = new Dictionary<int, IUserButton>();

        /// <summary>
        /// Every resource descriptor seen, keyed by Id. ActivateAsync looks buttons up here to find
        /// their server.
        /// </summary>
        private Dictionary<int, ResourceDescriptor> _resourceDescriptors { get; set; } = new Dictionary<int, ResourceDescriptor>(); 

        private static readonly int MainServerId = 101; //101 is a constant for main server

        //management
        private string _host;
        private ushort _port;
        private string _user;
        private string _password;
        private bool _isHttps;

        /// <summary>
        /// Every setting accessor runs ThreadCheck, so reads and writes both throw when made from
        /// any thread other than the constructing one.
        /// </summary>
        public string Host { get { ThreadCheck(); return _host; } set { ThreadCheck(); _host = value; } }
        /// <summary>
        /// The value is narrowed to ushort before it is stored, and BeginConnect rejects a stored
        /// 0.
        /// </summary>
        public int Port         { get { ThreadCheck(); return _port; } set { ThreadCheck(); _port = (ushort)value; } }
        public string User      { get { ThreadCheck(); return _user; } set { ThreadCheck(); _user = value; } }
        public string Password  { get { ThreadCheck(); return _password; } set { ThreadCheck(); _password = value; } }

        public bool IsHttps { get { ThreadCheck(); return _isHttps; } set { ThreadCheck(); _isHttps = value; } }

        public IReadOnlyDictionary<int, IChannel> Channels => _Channels;
        public IReadOnlyDictionary<int, IUserButton> UserButtons => _UserButtons;

        /// <summary>
        /// Managed thread id of the constructing thread. ThreadCheck compares against it, so the
        /// settings, BeginConnect, GetMainServer and CreateChannel throw on any other thread.
        /// </summary>
        private readonly int _startThread;

        // synchronization
        private readonly CallbackDispatcher _dispatcher;
        private readonly IUserManagement _userManagement;

        // termination
        private bool _terminated = false;
        private Factory _httpApiWrapperFactory;

        private readonly ILog Log;

        public event EventHandler<UserButtonsUpdatedEventArgs> UserButtonsUpdated;
        public event EventHandler<ChannelsUpdatedEventArgs> ChannelsUpdated;
        public event EventHandler<NotificationConnectedEventArgs> NotificationConnected;
        public event EventHandler<NotificationDisconnectedEventArgs> NotificationDisconnected;

        /// <summary>
        /// The SynchronizationContext must be a CallbackDispatcher, or the cast throws
        /// InvalidCastException. A null context gives a null _dispatcher, which
        /// CreateExternalService reports.
        /// </summary>
        internal VmsClient(SynchronizationContext sc)
        {
            _startThread = Thread.CurrentThread.ManagedThreadId;
            _dispatcher = (CallbackDispatcher)sc;
            _userManagement = new UserManagement(this);
            _httpApiWrapperFactory = new Factory{NlogEnabled = true};
            Log = new NullLog();
        }

        /// <summary>
        /// Validates the settings, creates the main server monitor and starts it connecting. A
        /// second call throws, because CreateMonitor refuses an id that already has a monitor.
        /// </summary>
        public void BeginConnect()
        {
            TerminatedCheck();
            ThreadCheck();

            if (string.IsNullOrWhiteSpace(Host))        throw new ArgumentOutOfRangeException("Host");
            if (Port == 0)                              throw new ArgumentOutOfRangeException("Port");
            if (string.IsNullOrWhiteSpace(User))        throw new ArgumentOutOfRangeException("User");
            if (Password == null /*allow empty*/)       throw new ArgumentOutOfRangeException("Password");
            

            Log.Info(LogFormat.Func("BeginConnect"));
            var monitor = CreateMonitor();
            if (monitor == null)
            {
                throw new VmsClientException("Could not create monitor");
            }
            monitor.BeginConnect();
        }

        /// <summary>
        /// Runs once; later calls return at the first check. State is emptied under the lock and
        /// _terminated is set in finally, so the flag is set even if a UserButtonsUpdated handler
        /// throws. Monitors and channels are shut down afterwards outside the lock, by which time
        /// the handlers that check the flag already return early.
        /// </summary>
        public void Terminate()
        {
            var channels = new List<Channel>();
            Dictionary<int, ServerMonitor> monitorsSnapshot;
            lock (_sync)
            {
                if (_terminated)
                {
                    return;
                }

                try
                {
                    monitorsSnapshot = _monitors.ToDictionary(k => k.Key, v => v.Value);
                    _monitors.Clear();

                    channels.AddRange(_everyChannelEverCreated);
                    _everyChannelEverCreated.Clear();

                    _resourceDescriptors.Clear();
                    _UserButtons.Clear();

                    // Raised directly on the calling thread, not through the dispatcher, with the
                    // button map already emptied.
                    UserButtonsUpdated?.Invoke(this, new UserButtonsUpdatedEventArgs {Values = _UserButtons});
                }
                finally
                {
                    _terminated = true;
                }
            }

            foreach (var monitor in monitorsSnapshot)
            {
                monitor.Value.Unsubscribe();
                monitor.Value.Disconnect();
            }

            foreach (var channel in channels)
            {
                channel.Terminate();
            }
            channels.Clear();
        }

        /// <summary>
        /// Looks the button's descriptor up by Id and asks the main server session to activate it.
        /// An unknown Id, a missing monitor or a missing session makes the call complete without
        /// doing anything. Throws if the client is terminated.
        /// </summary>
        public async Task ActivateAsync(IUserButton userButton)
        {
            TerminatedCheck();

            ResourceDescriptor button = null;

            lock (_sync)
            {
                if (_resourceDescriptors.ContainsKey(userButton.Id))
                {
                    button = _resourceDescriptors[userButton.Id];
                }
            }

            if (button != null)
            {
                // A descriptor with Server 0 belongs to the main server, so 0 becomes 101, while a
                // value such as 7 stays 7.
                int serverId = button.Server == 0 ? MainServerId : button.Server;

                ServerMonitor monitor = null;
                // Monitor threads and Terminate change the map, so it is read under the lock.
                lock (_sync)
                    if (_monitors.ContainsKey(serverId))
                        monitor = _monitors[MainServerId];
                if (monitor != null)
                {
                    // A null session yields a null task, and then nothing is awaited.
                    var httpApiSession = monitor.FindServerById(MainServerId);
                    var task = httpApiSession?.ActivateUserButtonAsync(button.Id);

                    if(task != null)
                        await task;
                }
            }
        }

        

        public IUserManagement GetUserManagement()
        {
            return _userManagement;
        }

        /// <summary>
        /// Builds an ExternalService from the client's host, credentials and port plus the given
        /// id, and needs no running monitor. Reading Host runs ThreadCheck, so this method must be
        /// called on the constructing thread.
        /// </summary>
        public IExternalService CreateExternalService(IEnumerable<SearchCriterion> searchCriteria, string serviceType, string title, int id)
        {
            if (_dispatcher == null)
            {
                throw new Exception("Synchronization context is undefined");
            }

            if (Host.Length == 0)
            {
                throw new Exception("Host must be specified");
            }

            if (title.Length == 0)
            {
                throw new Exception("Title must be specified");
            }

            if (serviceType.Length == 0)
            {
                throw new Exception("ServiceType must be specified");
            }
            
            var httpApiConfig = new HttpApiConfig()
            {
                Host = Host,
                User = User,
                Password = Password,
                ExternalServiceId = (uint)id,
                UseHttps = IsHttps
            };
            
            // Only the port field that matches the scheme is filled: HttpsPort when IsHttps is
            // true, Port otherwise.
            if (IsHttps)
            {
                httpApiConfig.HttpsPort = _port;
            }
            else
            {
                httpApiConfig.Port = _port;
            }

            return new ExternalService(_dispatcher, httpApiConfig, title, serviceType, searchCriteria);
        }

        #region Server exposing
        /// <summary>
        /// Returns the main server's session, or null before BeginConnect has created the main
        /// monitor or after that monitor was removed.
        /// </summary>
        internal HttpApiNetWrapper.IServerEx GetMainServer()
        {
            TerminatedCheck();
            ThreadCheck();

            HttpApiNetWrapper.IServerEx server = null;

            lock (_sync)
            {
                if (_monitors.ContainsKey(MainServerId))
                {
                    var monitor = _monitors[MainServerId];
                    server = monitor.FindServerById(MainServerId);
                }
            }

            return server;
        }
        #endregion

        public override string ToString()
        {
            return string.Format("{0} @ {1}:{2}", User, Host, Port);
        }

        //thread safe
        internal bool Terminated
        {
            get
            {
                lock(_sync)
                    return _terminated;
            }
        }

        /// <summary>
        /// One completed task, shared by the handlers that finish synchronously.
        /// </summary>
        static private Task CompletedTask = Task.FromResult(false);

        /// <summary>
        /// Throws VmsClientCriticalException once Terminate has run. It guards BeginConnect,
        /// ActivateAsync, GetMainServer and CreateChannel.
        /// </summary>
        internal void TerminatedCheck()
        {
            lock (_sync)
            {
                if (_terminated)
                {
                    throw new VmsClientCriticalException("Terminated");
                }
            }
        }

        internal void ThreadCheck()
        {            
            if (Thread.CurrentThread.ManagedThreadId != _startThread)
            {
                throw new VmsClientCriticalException("Wrong thread");
            }
        }

        /// <summary>
        /// Builds the main server location from the current settings, puts the port into HttpsPort
        /// or Port by scheme, and registers the monitor under MainServerId.
        /// </summary>
        private ServerMonitor CreateMonitor()
        {
            var httpApiConfig = new HttpApiLocation
            {
                Host = Host,
                User = User,
                Password = Password,
                UseHttps = IsHttps
            };
            if (IsHttps)
            {
                httpApiConfig.HttpsPort = _port;
            }
            else
            {
                httpApiConfig.Port = _port;
            }

            return CreateMonitor(MainServerId, httpApiConfig);
        }

        /// <summary>
        /// Creates a monitor through the wrapper factory, wires all seven event handlers before
        /// storing it, and adds it under serverId. An id that is already present throws
        /// VmsClientCriticalException. The monitor is not started here; callers call BeginConnect
        /// on it.
        /// </summary>
        private ServerMonitor CreateMonitor(int serverId, HttpApiLocation location)
        {
            Log.Info(LogFormat.Func("CreateMonitor"));

            ServerMonitor monitor = null;

            lock (_sync)
            {
                if (!_monitors.ContainsKey(serverId))
                {
                    monitor = _httpApiWrapperFactory.CreateServerMonitor(new ServerMonitor.Config {Location = location});

                    monitor.OnChannelUpdated +=   OnChannelUpdated;
                    monitor.OnChannelRemoved +=   OnChannelRemoved;
                    monitor.OnResourcesUpdated +=   OnResourcesUpdatedInternal;
                    monitor.OnConnected +=  OnMonitorConnected;
                    monitor.OnDisconnected += OnMonitorDisconnected;
                    monitor.OnResourceUpdated += OnResourceUpdated;
                    monitor.OnResourceRemoved += OnResourceRemoved;

                    _monitors.Add(serverId, monitor);
                }
                else
                {
                    throw new VmsClientCriticalException("Monitor already exists");
                }
            }

            return monitor;
        }

        /// <summary>
        /// Does nothing after termination. Otherwise the notification is raised on the dispatcher
        /// with the client as sender, the disconnect kind is mapped to ConnectionAborted, and the
        /// reason is converted.
        /// </summary>
        private Task OnMonitorDisconnected(object serverMonitor, ServerMonitor.DisconnectedEventArgs e)
        {
            lock (_sync)
            {
                if (_terminated)
                    return CompletedTask;
            }

            _dispatcher.Dispatch(arg =>
            {
                NotificationDisconnected?.Invoke(arg, new NotificationDisconnectedEventArgs()
                {
                    ConnectionAborted = e.Kind == ServerMonitor.DisconnectKind.ConnectionAborted,
                    Reason = ConvertDisconnectReason.Convert(e.Reason)
                });
            }, this);

            return CompletedTask;
        }

        /// <summary>
        /// Follows the disconnect handler: unless the client is terminated, the connected location
        /// is forwarded through the dispatcher.
        /// </summary>
        private Task OnMonitorConnected(object serverMonitor, ServerMonitor.ConnectedEventArgs e)
        {
            lock (_sync)
            {
                if (_terminated)
                    return CompletedTask;
            }

            _dispatcher.Dispatch(
                arg => { NotificationConnected?.Invoke(arg, new NotificationConnectedEventArgs() {Location = e.Location.Location}); },
                this);

            return CompletedTask;
        }

        /// <summary>
        /// Wraps a descriptor in a Channel and records it in _everyChannelEverCreated so Terminate
        /// can end it later. ThreadCheck makes this throw unless the dispatcher runs the calling
        /// callback on the constructing thread.
        /// </summary>
        private Channel CreateChannel(ChannelDescriptor descriptor)
        {
            // terminated check
            TerminatedCheck();
            
            // thread check
            ThreadCheck();

            var channel = new Channel(this, _dispatcher, descriptor);
            channel.Id = descriptor.Id;
            channel.Location = descriptor.Location;
            channel.Uid = descriptor.Uid;
            channel.Title = descriptor.Title;                        

            lock (_sync)
            {
                _everyChannelEverCreated.Add(channel);
            }

            return channel;
        }

        /// <summary>
        /// Only records the latest descriptor by Uid. Nothing is published until the next resources
        /// update copies it into _Channels.
        /// </summary>
        private Task OnChannelUpdated(object serverMonitor, ChannelDescriptor e)
        {
            lock (_sync)
            {
                _internalChannels[e.Uid] = e;
            }
            return CompletedTask;
        }
        /// <summary>
        /// Removes the descriptor under the lock, then drops the published channel by Id on the
        /// dispatcher and raises ChannelsUpdated. The dispatched part checks Terminated again,
        /// because Terminate may run between the two steps. The Channel object stays in
        /// _everyChannelEverCreated until Terminate.
        /// </summary>
        private Task OnChannelRemoved(object serverMonitor, ChannelDescriptor e)
        {
            lock (_sync)
            {
                if(_terminated) return CompletedTask;

                _internalChannels.Remove(e.Uid);

            }
            _dispatcher.Dispatch(arg =>
            {
                if (Terminated) return;

                _Channels.Remove(e.Id);

                ChannelsUpdated?.Invoke(this, new ChannelsUpdatedEventArgs() { Values = _Channels });
            },null);

            return CompletedTask;
        }

        /// <summary>
        /// Contains no await, so it completes synchronously. Each update replaces the stored
        /// descriptor and, for UserButton resources, the UserButton wrapper. UserButtonsUpdated is
        /// raised later, by OnResourcesUpdatedInternal.
        /// </summary>
        private async Task OnResourceUpdated(object serverMonitor, ResourceDescriptor descriptor)
        {
            lock (_sync)
            {
                _resourceDescriptors[descriptor.Id] = descriptor;
                if (descriptor.Type == HttpApiNetWrapper.HttpApiObjects.ResourceType.UserButton)
                {
                    _UserButtons[descriptor.Id] = new UserButton(this, descriptor);
                }
            }
        }

        /// <summary>
        /// Drops the descriptor and any button with the same Id; removing an unknown Id does
        /// nothing.
        /// </summary>
        private async Task OnResourceRemoved(object serverMonitor, ResourceDescriptor descriptor)
        {
            lock (_sync)
            {
                _resourceDescriptors.Remove(descriptor.Id);
                _UserButtons.Remove(descriptor.Id);
            }
        }

        /// <summary>
        /// Brings the set of monitors in line with the server list of the main monitor; reports
        /// from other monitors change nothing. Map changes are made under the lock, and disconnect
        /// and connect calls happen after it is released.
        /// </summary>
        private void ReviewRunningMonitors(object serverMonitor)
        {
            Log.Info(LogFormat.Func("ReviewRunningMonitors"));

            var addMonitors = new List<ServerMonitor>();
            var removeMonitors = new List<ServerMonitor>();

            lock (_sync)
            {
                if(_terminated) return;

                // Ids are copied before any monitor is added, so monitors created below are not
                // also considered for removal.
                var monitorIds = _monitors.Select(x => x.Key).ToArray();

                // Single throws InvalidOperationException if the sender is no longer in the map.
                var sourceMonitorKV = _monitors.Single(x => x.Value == (ServerMonitor)serverMonitor);
                var sourceMonitorId = sourceMonitorKV.Key;
                var sourceMonitor = sourceMonitorKV.Value;
                var user = sourceMonitor.Location.User;
                var password = sourceMonitor.Location.Password;

                var removeMonitorIds = new List<int>();


                if (sourceMonitorId == MainServerId)
                {
                    var monitors = sourceMonitor.GetServers();

                    //remove servers which are not anymore present
                    foreach (var monitorId in monitorIds)
                    {
                        if (!monitors.ContainsKey(monitorId))
                        {
                            removeMonitorIds.Add(monitorId);
                        }
                    }

                    //add new servers
                    foreach (var channel in monitors)
                    {
                        if (MainServerId != channel.Key)
                        {
                            if (!monitorIds.Contains(channel.Key))
                            {
                                // A new server reuses the source monitor's user and password, and
                                // its parsed address gets the client's port. For example, if
                                // parsing gives Port 80 and _port is 8080 with IsHttps false, Port
                                // becomes 8080.
                                var newConfig = HttpApiLocation.Parse(channel.Value.Ip, _isHttps);
                                newConfig.User = user;
                                newConfig.Password = password;
                                ushort port = (ushort) _port;
                                if (_isHttps && newConfig.HttpsPort != port)
                                {
                                    newConfig.HttpsPort = port;
                                }
                                else if (!_isHttps && newConfig.Port != port)
                                {
                                    newConfig.Port = port;
                                }
                                
                                // CreateMonitor takes _sync again, which the reentrant lock
                                // allows. The new monitor is started only after the lock is
                                // released.
                                addMonitors.Add(CreateMonitor(channel.Key, newConfig));
                            }
                        }
                    }


                    foreach (var monitorId in removeMonitorIds)
                    {
                        var monitor = _monitors[monitorId];
                        _monitors.Remove(monitorId);
                        removeMonitors.Add(monitor);

                        // The removed monitor's channel Uids decide which descriptors leave
                        // _internalChannels, and the map is rebuilt rather than edited in place.
                        var uids = monitor.GetChannels().Select(x => x.Value.Uid);

                        _internalChannels = _internalChannels
                            .Where(x => !uids.Contains(x.Key))
                            .ToDictionary(k => k.Key, v => v.Value);
                        // Its published channels go too, on the thread that owns _Channels.
                        var ids = monitor.GetChannels().Keys.ToArray();
                        _dispatcher.Dispatch(arg => { foreach (var id in ids) _Channels.Remove(id); }, null);

                        var resourceIds = monitor.GetResources().Select(resource => resource.Value.Id);

                        // Descriptors with Server 0 are always kept. Others are dropped when their
                        // Id is among the removed monitor's resource ids.
                        _resourceDescriptors = _resourceDescriptors.Where(descriptor => descriptor.Value.Server == 0 || !resourceIds.Contains(descriptor.Key)).ToDictionary(k => k.Key, v => v.Value);
                    }
                }
            }

            foreach (var monitor in removeMonitors)
            {
                monitor.Unsubscribe();
                monitor.Disconnect();
            }

            foreach (var monitor in addMonitors)
            {
                monitor.BeginConnect();
            }
        }

        /// <summary>
        /// Runs on every resources report from any monitor. It first reconciles the monitors, then
        /// snapshots the channel descriptors under the lock, and on the dispatcher creates or
        /// refreshes the published channel for each descriptor. Both update events then fire with
        /// the live maps.
        /// </summary>
        private Task OnResourcesUpdatedInternal(object serverMonitor, ServerMonitor.ResourceUpdateEventArgs e)
        {
            Log.Info(LogFormat.Func("OnResourcesUpdatedInternal"));

            // Servers that are no longer listed drop their channels before the snapshot below.
            ReviewRunningMonitors(serverMonitor);

            Dictionary<Guid, ChannelDescriptor> internalChannelsSnapshot;
            lock (_sync)
            {
                if (_terminated)
                    return CompletedTask;

                internalChannelsSnapshot = _internalChannels.ToDictionary(x => x.Key, x => x.Value);
            }

            _dispatcher.Dispatch(arg =>
            {
                if (Terminated)
                    return;

                foreach (var channel in internalChannelsSnapshot)
                {
                    // Descriptors with Server 0 are not published. Others are keyed by channel Id,
                    // so two Uids with the same Id share one entry: the first creates it and the
                    // later one's descriptor is applied last.
                    if (channel.Value.Server != 0)
                    {
                        if (_Channels.ContainsKey(channel.Value.Id))
                        {
                            ((Channel) _Channels[channel.Value.Id]).ApplyDescriptor(channel.Value);
                        }
                        else
                        {
                            var newChannel = CreateChannel(channel.Value);
                            _Channels[channel.Value.Id] = newChannel;
                        }
                    }
                }

                ChannelsUpdated?.Invoke(this, new ChannelsUpdatedEventArgs() { Values = _Channels });
                UserButtonsUpdated?.Invoke(this, new UserButtonsUpdatedEventArgs() { Values = _UserButtons });
            },null);

            return CompletedTask;
        }
    }
}
