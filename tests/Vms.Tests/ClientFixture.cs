using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Vms.Client;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    /// <summary>
    /// A thread with its own SynchronizationContext, as a UI thread: the client is made and used
    /// on it, and its events are raised on it.
    /// </summary>
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Work items, run one at a time in the order they were posted.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public UiThread()
        {
            _thread = new Thread(() =>
            {
                // Installs this context on the thread, so awaits inside posted work resume here
                // and the client created here captures it.
                SetSynchronizationContext(this);
                // Blocks while the queue is empty. The loop, and so the thread, ends once
                // CompleteAdding has been called and the queued items have run.
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            _thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.TryAdd(() => d(state));

        /// <summary>
        /// func runs on the UI thread inside the posted callback, and its result is wrapped in a
        /// completed task.
        /// </summary>
        public T Run<T>(Func<T> func) => RunAsync(() => Task.FromResult(func()));

        public void Run(Action action) => Run(() => { action(); return 0; });

        /// <summary>
        /// Must be called from a thread other than the UI thread. Called from the UI thread, it
        /// would wait on work queued behind itself until the 30-second timeout.
        /// </summary>
        public T RunAsync<T>(Func<Task<T>> func)
        {
            var done = new TaskCompletionSource<T>();
            // The async callback resumes on this context after each await, so func can await
            // client calls. Every outcome goes into done.
            Post(async _ =>
            {
                try { done.SetResult(await func()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "timed out on the UI thread");
            // GetResult rethrows the original exception rather than an AggregateException.
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stops accepting work. It does not wait for the thread to drain the queue.
        /// </summary>
        public void Dispose() => _queue.CompleteAdding();
    }

    /// <summary>
    /// A stand-in server on a free loopback port and a client made on a UI thread.
    /// </summary>
    public class ClientFixture : IDisposable
    {
        public const string Password = "secret";
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        public readonly UiThread Ui = new UiThread();
        public readonly StandInServer Server;
        /// <summary>
        /// Set only when a second server is requested.
        /// </summary>
        public StandInServer Second;
        public readonly IVmsClient Client;

        public ClientFixture(bool secondServer = false)
        {
            var second = IPAddress.Parse("127.0.0.2");
            // Port 0 lets the server pick a free port, which is read back from Server.Port. The
            // main server is given the second address only when a second server is wanted.
            Server = new StandInServer(IPAddress.Loopback, 0, Password, StandInServer.MainServerId, secondServer ? second : null);
            if (secondServer)
                Second = new StandInServer(second, Server.Port, Password, StandInServer.MainServerId + 1);
            // The client is created on the UI thread with that thread's context, so its events are
            // raised there.
            Client = Ui.Run(() => VmsClientFactory.Create(SynchronizationContext.Current));
        }

        public BlockingCollection<T> Collect<T>(Action<IVmsClient, EventHandler<T>> subscribe)
        {
            var events = new BlockingCollection<T>();
            // Subscribing on the UI thread before Connect means the first events are not missed.
            Ui.Run(() => subscribe(Client, (s, e) => events.Add(e)));
            return events;
        }

        /// <summary>
        /// Returns without waiting for the connection. Its outcome arrives only through client
        /// events.
        /// </summary>
        public void Connect(string password = Password, int? port = null)
        {
            Ui.Run(() =>
            {
                Client.Host = "127.0.0.1";
                Client.Port = port ?? Server.Port;
                Client.User = StandInServer.AdminUser;
                Client.Password = password;
                Client.BeginConnect();
            });
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Binds to port 0 to learn a free port, then stops, so nothing is listening on it when
            // it is returned.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// A wrapper monitor of the server at port, connecting; its resource batches and
        /// disconnects go to the collections.
        /// </summary>
        public static HttpApiNetWrapper.ServerMonitor StartMonitor(HttpApiNetWrapper.Factory factory, int port, BlockingCollection<int> updated,
            BlockingCollection<HttpApiNetWrapper.ServerMonitor.DisconnectedEventArgs> disconnected)
        {
            var location = new HttpApiNetWrapper.HttpApiLocation { Host = "127.0.0.1", Port = (ushort)port, User = StandInServer.AdminUser, Password = Password };
            var monitor = factory.CreateServerMonitor(new HttpApiNetWrapper.ServerMonitor.Config { Location = location });
            // Each resource batch adds one marker value, so only the count of batches is observed.
            monitor.OnResourcesUpdated += (s, e) => { updated.Add(0); return Task.FromResult(0); };
            monitor.OnDisconnected += (s, e) => { disconnected.Add(e); return Task.FromResult(0); };
            monitor.BeginConnect();
            return monitor;
        }

        public static T Next<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out var e, Wait), $"no {typeof(T).Name}");
            return e;
        }

        /// <summary>
        /// Waits for the first event that matches, on the UI thread.
        /// </summary>
        public T NextWhere<T>(BlockingCollection<T> events, Func<T, bool> match)
        {
            // Polls every 200 ms so the deadline is checked. Events that do not match are taken
            // and discarded.
            var deadline = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < deadline)
                if (events.TryTake(out var e, TimeSpan.FromMilliseconds(200)) && Ui.Run(() => match(e)))
                    return e;
            throw new TimeoutException($"no matching {typeof(T).Name}");
        }

        public virtual void Dispose()
        {
            // The client is terminated on its own thread before the servers go away. The UI thread
            // is disposed last because Terminate needs it.
            Ui.Run(() => Client.Terminate());
            Server.Dispose();
            Second?.Dispose();
            Ui.Dispose();
        }
    }
}
