/*
 * Runs one server session on a background task and mirrors its resources in memory. BeginConnect
 * starts RunAsync, which logs in, opens a continuous request on the resource-updates path and
 * raises OnConnected; it then blocks until that request finishes or the monitor is cancelled, and
 * once a session has dropped it connects again after a pause. Each received chunk goes to
 * OnChunkReceived, which merges the JSON notification into the server, channel and resource maps
 * under _sync and raises the change events after releasing it. Disconnect cancels the shared
 * token, disposes the current request and raises OnDisconnected itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper.Functional;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// Keeps a session with one server: logs in, reads its resource updates and tells of its
    /// servers, channels and other resources; connects again by itself when the session drops.
    /// </summary>
    public class ServerMonitor : ISomethingWithGenericLog
    {
        public class Config : CanBeConfiguredFromFactory
        {
            public HttpApiLocation Location;
        }

        /// <summary>
        /// Reason tells why a session ended, such as refused credentials or an
        /// AuthenticationException; DisconnectKind tells at which stage it ended.
        /// </summary>
        public enum DisconnectReason { kConnectionFailed, kInvalidCredentials, kInvalidSecurity, kUserRequested }

        public enum DisconnectKind { ConnectFailed, ConnectionAborted, UserRequested }

        public class DisconnectedEventArgs
        {
            public DisconnectKind Kind;
            public DisconnectReason Reason;
        }

        public class ConnectedEventArgs
        {
            public HttpApiLocation Location;
        }

        public class ResourceUpdateEventArgs
        {
        }

        public event AsyncEventHandler<ConnectedEventArgs> OnConnected;
        public event AsyncEventHandler<DisconnectedEventArgs> OnDisconnected;
        public event AsyncEventHandler<ChannelDescriptor> OnChannelUpdated;
        public event AsyncEventHandler<ChannelDescriptor> OnChannelRemoved;
        public event AsyncEventHandler<ResourceDescriptor> OnResourceUpdated;
        public event AsyncEventHandler<ResourceDescriptor> OnResourceRemoved;
        public event AsyncEventHandler<ResourceUpdateEventArgs> OnResourcesUpdated;

        private const string LoginPath = "/clientApi/login";
        private const string ResourceUpdatesPath = "/clientApi/resources/updates";
        /// <summary>
        /// Used both to connect the update request and to wait for its response headers, so a start
        /// can take up to twice this long.
        /// </summary>
        private const int ConnectTimeoutMs = 10000;
        private const int ReconnectDelayMs = 1000;
        private const int UpdateBufferSize = 4 * 1024 * 1024;

        private readonly Config _config;
        private readonly object _sync = new object();
        /// <summary>
        /// Cancelled only by Disconnect; it ends the login, the update request, the reconnect delay
        /// and RunAsync's loop.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Dictionary<int, ServerImpl> _servers = new Dictionary<int, ServerImpl>();
        private readonly Dictionary<int, ChannelImpl> _channels = new Dictionary<int, ChannelImpl>();
        private readonly Dictionary<int, Resource> _resources = new Dictionary<int, Resource>();
        /// <summary>
        /// The request of the latest session, read and written under _sync so Disconnect can
        /// dispose it from another thread.
        /// </summary>
        private ContinuousChunkedRequest _request;
        private readonly Once _once = new Once();

        public IGenericLog DefaultLog { get; }

        public HttpApiLocation Location => _config.Location;

        public ServerMonitor(Config config)
        {
            _config = config;
            DefaultLog = config.MaybeLog;
        }

        public void BeginConnect()
        {
            _once.EnsureOnceSafe("BeginConnect");
            // RunAsync runs on the thread pool, so this returns at once and the outcome is
            // reported only through OnConnected and OnDisconnected.
            Task.Run(RunAsync);
        }

        public void Disconnect()
        {
            if (_once.RegisterSafe("Disconnect"))
                return;
            // Cancelling first means RunAsync, woken from its wait or delay, returns without
            // raising its own OnDisconnected, so listeners get only the UserRequested one raised
            // here.
            _cancel.Cancel();
            ContinuousChunkedRequest request;
            lock (_sync)
                request = _request;
            request?.Dispose();
            OtherHelpers.WaitHandlerEx(this, OnDisconnected, new DisconnectedEventArgs { Kind = DisconnectKind.UserRequested, Reason = DisconnectReason.kUserRequested });
        }

        public void Unsubscribe()
        {
            OnConnected = null;
            OnDisconnected = null;
            OnChannelUpdated = null;
            OnChannelRemoved = null;
            OnResourceUpdated = null;
            OnResourceRemoved = null;
            OnResourcesUpdated = null;
        }

        public IServerEx FindServerById(int id) => FindServer(id);

        private ServerImpl FindServer(int id)
        {
            // Unknown ids give null; channels receive this method in OnChunkReceived to look up
            // their server.
            lock (_sync)
                return _servers.TryGetValue(id, out var server) ? server : null;
        }

        public IChannelEx FindChannelByDescriptor(ChannelDescriptor descriptor)
        {
            lock (_sync)
                return _channels.TryGetValue(descriptor.Id, out var channel) ? channel : null;
        }

        public IDictionary<int, ServerDescriptor> GetServers()
        {
            // Each call builds a new dictionary of descriptors under the lock, so later updates
            // don't alter what the caller holds.
            lock (_sync)
                return _servers.ToDictionary(s => s.Key, s => s.Value.GetDescriptor());
        }

        public IDictionary<int, ChannelDescriptor> GetChannels()
        {
            lock (_sync)
                return _channels.ToDictionary(c => c.Key, c => c.Value.GetDescriptor());
        }

        public IDictionary<int, ResourceDescriptor> GetResources()
        {
            lock (_sync)
                return _resources.ToDictionary(r => r.Key, r => r.Value.GetDescriptor());
        }

        /// <summary>
        /// wasConnected splits failures in two: before the first good session any failure raises
        /// OnDisconnected with ConnectFailed and ends the loop; after it, a dropped session or
        /// failed reconnect retries every ReconnectDelayMs until cancelled. A first login answered
        /// 401 gives ConnectFailed with kInvalidCredentials, while a good login whose update
        /// request fails leaves failure null and so reports kConnectionFailed.
        /// </summary>
        private async Task RunAsync()
        {
            var wasConnected = false;
            while (!_cancel.IsCancellationRequested)
            {
                var failure = await LoginAsync();
                if (failure == null && StartUpdates())
                {
                    wasConnected = true;
                    await OtherHelpers.InvokeHandlerEx(this, OnConnected, new ConnectedEventArgs { Location = Location });
                    // Blocks a pool thread for the whole session and returns when either the
                    // request's FinishedEvent or the cancellation handle is signalled.
                    WaitHandle.WaitAny(new[] { _request.FinishedEvent, _cancel.Token.WaitHandle });
                    if (_cancel.IsCancellationRequested)
                        return;
                    DefaultLog.Debug(LF2.Func_(this, "session dropped"));
                    await OtherHelpers.InvokeHandlerEx(this, OnDisconnected, new DisconnectedEventArgs { Kind = DisconnectKind.ConnectionAborted, Reason = DisconnectReason.kConnectionFailed });
                }
                else if (!wasConnected)
                {
                    if (!_cancel.IsCancellationRequested)
                        await OtherHelpers.InvokeHandlerEx(this, OnDisconnected, new DisconnectedEventArgs { Kind = DisconnectKind.ConnectFailed, Reason = failure ?? DisconnectReason.kConnectionFailed });
                    return;
                }
                // A cancelled delay is swallowed; the while condition then ends the loop.
                try
                {
                    await Task.Delay(ReconnectDelayMs, _cancel.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Null when the server took the credentials.
        /// </summary>
        private async Task<DisconnectReason?> LoginAsync()
        {
            try
            {
                // LoginPath is relative, so the client from HttpClientForServer needs a
                // BaseAddress; otherwise SendAsync throws and the catch reports kConnectionFailed.
                using (var message = new HttpRequestMessage(HttpMethod.Get, LoginPath))
                using (var response = await _config.HttpClientForServer(Location).SendAsync(message, _cancel.Token))
                {
                    if (response.IsSuccessStatusCode)
                        return null;
                    // Any 2xx status accepts; 401 means bad credentials and every other status
                    // counts as a connection failure.
                    return response.StatusCode == HttpStatusCode.Unauthorized ? DisconnectReason.kInvalidCredentials : DisconnectReason.kConnectionFailed;
                }
            }
            catch (Exception ex)
            {
                DefaultLog.Debug(LF2.Func_(this, ex.Message));
                // When Helpers.MostInnerException returns an AuthenticationException the reason is
                // kInvalidSecurity; any other exception gives kConnectionFailed.
                return Helpers.MostInnerException(ex) is AuthenticationException ? DisconnectReason.kInvalidSecurity : DisconnectReason.kConnectionFailed;
            }
        }

        private bool StartUpdates()
        {
            // A fresh request per attempt; the chunk handler is attached before Connect, and the
            // request is published to _request before connecting so Disconnect can dispose one
            // still connecting.
            var request = new ContinuousChunkedRequest(new ContinuousHttpRequest.Config { Location, ResourceUpdatesPath, _cancel, DefaultLog });
            request.ChunkReceived += OnChunkReceived;
            lock (_sync)
                _request = request;
            try
            {
                request.Connect(ConnectTimeoutMs);
                // Only status 200 counts as started; any exception from Connect or
                // WaitResponseHeaders is logged and treated as failure.
                return 200 == request.WaitResponseHeaders(new byte[UpdateBufferSize], ConnectTimeoutMs).StatusCode;
            }
            catch (Exception ex)
            {
                DefaultLog.Debug(LF2.Func_(this, ex.Message));
                return false;
            }
        }

        private async Task OnChunkReceived(object sender, ChunkReceivedArg e)
        {
            // Each chunk is one JSON ResourceUpdateNotification.
            var notification = JsonConvert.DeserializeObject<ResourceUpdateNotification>(e.Message);
            var updatedChannels = new List<ChannelDescriptor>();
            var removedChannels = new List<ChannelDescriptor>();
            var updatedResources = new List<ResourceDescriptor>();
            var removedResources = new List<ResourceDescriptor>();
            lock (_sync)
            {
                // Added and Updated are merged the same way, replacing entries by id; a null
                // section or list is skipped.
                foreach (var changed in new[] { notification.Added, notification.Updated }.Where(c => c != null))
                {
                    foreach (var server in changed.Servers ?? new List<ServerImpl>())
                    {
                        // Each server gets a copy of the monitor's location with only the host
                        // taken from its Ip, parsed with the same HTTPS setting, so the shared
                        // Location is never changed.
                        var location = Location.Copy();
                        location.Host = HttpApiLocation.Parse(server.Ip, location.UseHttps).Host;
                        server.Location = location;
                        _servers[server.Id] = server;
                    }
                    foreach (var channel in changed.Channels ?? new List<ChannelImpl>())
                    {
                        // Channels get FindServer so they can find their server in _servers later.
                        channel.FindServer = FindServer;
                        _channels[channel.Id] = channel;
                    }
                    foreach (var resource in changed.Resources ?? new List<Resource>())
                    {
                        _resources[resource.Id] = resource;
                        updatedResources.Add(resource.GetDescriptor());
                    }
                }
                var removed = notification.Removed ?? new UpdatedResourceIds();
                // Removed servers raise no event; removed channels and resources are reported only
                // if known, with descriptors taken before removal.
                foreach (var id in removed.Servers)
                    _servers.Remove(id);
                foreach (var id in removed.Channels.Where(_channels.ContainsKey))
                {
                    removedChannels.Add(_channels[id].GetDescriptor());
                    _channels.Remove(id);
                }
                foreach (var id in removed.Resources.Where(_resources.ContainsKey))
                {
                    removedResources.Add(_resources[id].GetDescriptor());
                    _resources.Remove(id);
                }
                // Updated channels are gathered after the removals, from both the Added and
                // Updated sections.
                updatedChannels.AddRange(new[] { notification.Added, notification.Updated }.Where(c => c?.Channels != null)
                    .SelectMany(c => c.Channels).Select(c => c.GetDescriptor()));
            }
            // Events run after the lock is released, in this order, and OnResourcesUpdated fires
            // once per chunk even when nothing changed; for a chunk adding channel 5 and removing
            // known resource 9, handlers see OnChannelUpdated for 5, OnResourceRemoved for 9, then
            // OnResourcesUpdated.
            await OtherHelpers.InvokeHandlerExForEach(this, OnChannelUpdated, updatedChannels);
            await OtherHelpers.InvokeHandlerExForEach(this, OnChannelRemoved, removedChannels);
            await OtherHelpers.InvokeHandlerExForEach(this, OnResourceUpdated, updatedResources);
            await OtherHelpers.InvokeHandlerExForEach(this, OnResourceRemoved, removedResources);
            await OtherHelpers.InvokeHandlerEx(this, OnResourcesUpdated, new ResourceUpdateEventArgs());
        }

        public override string ToString() => $"ServerMonitor {Location}";
    }
}
