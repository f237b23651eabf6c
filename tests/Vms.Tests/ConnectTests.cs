/*
 * Tests connecting the client and the HttpApiNetWrapper monitor: login success and failure,
 * channel and user-button updates, a second server, reconnecting after a dropped session, and
 * silence after Terminate. The last tests use RawServer, a minimal HTTP responder on raw TCP, to
 * drive a monitor with crafted replies. One reply is a 401 without a challenge. The other is a
 * chunked body whose chunk size line is split across writes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpApiNetWrapper;
using Vms.Client;
using Vms.Common;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectsAndLearnsChannelsAndUserButtons()
        {
            using (var f = new ClientFixture())
            {
                // All three subscriptions are made before Connect, so the first events are caught.
                var connected = f.Collect<NotificationConnectedEventArgs>((c, h) => c.NotificationConnected += h);
                var channels = f.Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
                var buttons = f.Collect<UserButtonsUpdatedEventArgs>((c, h) => c.UserButtonsUpdated += h);
                f.Connect();

                Assert.Equal($"127.0.0.1:{f.Server.Port}", ClientFixture.Next(connected).Location);
                // ChannelsUpdated may fire before both channels are known, so the test waits for a
                // batch holding two.
                f.NextWhere(channels, e => e.Values.Count == 2);
                Assert.Equal(new[] { "Camera 1", "Camera 2" }, f.Ui.Run(() => f.Client.Channels.Values.Select(c => c.Title).OrderBy(t => t).ToArray()));
                f.NextWhere(buttons, e => e.Values.Count == 1);
                Assert.Equal("Button 1", f.Ui.Run(() => f.Client.UserButtons[501].Title));
            }
        }

        [Fact]
        public void WrongPasswordIsUnauthorized()
        {
            using (var f = new ClientFixture())
            {
                var disconnected = f.Collect<NotificationDisconnectedEventArgs>((c, h) => c.NotificationDisconnected += h);
                f.Connect("wrong");
                // A rejected password must end in a disconnect with reason Unauthorized.
                Assert.Equal(DisconnectReason.Unauthorized, ClientFixture.Next(disconnected).Reason);
            }
        }

        [Fact]
        public void NoServerIsConnectError()
        {
            using (var f = new ClientFixture())
            {
                var disconnected = f.Collect<NotificationDisconnectedEventArgs>((c, h) => c.NotificationDisconnected += h);
                // Nothing listens on this port. The result must be ConnectError without
                // ConnectionAborted, which instead marks a session that was established and then
                // dropped.
                f.Connect(port: ClientFixture.FreePort());
                var e = ClientFixture.Next(disconnected);
                Assert.Equal(DisconnectReason.ConnectError, e.Reason);
                Assert.False(e.ConnectionAborted);
            }
        }

        [Fact]
        public void RenamedAndRemovedChannelsReachTheClient()
        {
            using (var f = new ClientFixture())
            {
                var channels = f.Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
                f.Connect();
                f.NextWhere(channels, e => e.Values.Count == 2);

                // Each server-side change is pushed to the client as a new ChannelsUpdated batch.
                f.Server.UpdateChannel(1, "Front door");
                f.NextWhere(channels, e => e.Values[1].Title == "Front door");
                f.Server.RemoveChannel(2);
                f.NextWhere(channels, e => e.Values.Count == 1 && !e.Values.ContainsKey(2));
            }
        }

        [Fact]
        public void ChannelsOfAListedSecondServerAppear()
        {
            using (var f = new ClientFixture(secondServer: true))
            {
                var channels = f.Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
                f.Connect();
                // Three channels: two from the main server and one from the second server that the
                // main server lists.
                f.NextWhere(channels, e => e.Values.Count == 3);
                Assert.Equal("Camera 3", f.Ui.Run(() => f.Client.Channels[3].Title));
                // Channel 3 carries the second server's address with the shared port number.
                Assert.Equal($"127.0.0.2:{f.Server.Port}", f.Ui.Run(() => f.Client.Channels[3].Location));

                // Removing the second server from the main server's list must drop its channel
                // from the client.
                f.Server.RemoveServer(StandInServer.MainServerId + 1);
                f.NextWhere(channels, e => e.Values.Count == 2 && !e.Values.ContainsKey(3));
            }
        }

        [Fact]
        public void NoEventAfterTerminate()
        {
            using (var f = new ClientFixture())
            {
                var channels = f.Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
                var disconnected = f.Collect<NotificationDisconnectedEventArgs>((c, h) => c.NotificationDisconnected += h);
                f.Connect();
                f.NextWhere(channels, e => e.Values.Count == 2);

                f.Ui.Run(() => f.Client.Terminate());
                f.Server.UpdateChannel(1, "After");
                f.Server.DropSessions();
                // Neither the rename nor the dropped sessions may raise an event within 2 seconds
                // of Terminate. The disconnect check comes after that wait, so a late event would
                // already be there.
                Assert.False(channels.TryTake(out _, TimeSpan.FromSeconds(2)));
                Assert.Empty(disconnected);
                // A terminated client cannot be connected again.
                Assert.Throws<VmsClientCriticalException>(() => f.Ui.Run(() => f.Client.BeginConnect()));
            }
        }

        [Fact]
        public void DroppedSessionReconnects()
        {
            using (var f = new ClientFixture())
            {
                var connected = f.Collect<NotificationConnectedEventArgs>((c, h) => c.NotificationConnected += h);
                var disconnected = f.Collect<NotificationDisconnectedEventArgs>((c, h) => c.NotificationDisconnected += h);
                f.Connect();
                ClientFixture.Next(connected);

                f.Server.DropSessions();
                // A dropped session is reported as aborted. The client then connects again without
                // another BeginConnect.
                Assert.True(ClientFixture.Next(disconnected).ConnectionAborted);
                ClientFixture.Next(connected);
            }
        }

        [Fact]
        public void EachUserButtonClickActivatesIt()
        {
            using (var f = new ClientFixture())
            {
                var buttons = f.Collect<UserButtonsUpdatedEventArgs>((c, h) => c.UserButtonsUpdated += h);
                f.Connect();
                f.NextWhere(buttons, e => e.Values.Count == 1);

                // Each click is awaited before the next, so three clicks must record three
                // activations of button 501.
                for (var i = 0; i < 3; i++)
                    f.Ui.RunAsync(async () => { await f.Client.UserButtons[501].ClickAsync(); return 0; });
                Assert.Equal(new[] { 501, 501, 501 }, f.Server.ButtonActivations);
            }
        }

        [Fact]
        public void FactoryMonitorReportsServersChannelsAndItsDisconnect()
        {
            using (var server = new StandInServer(IPAddress.Loopback, 0, ClientFixture.Password))
            using (var factory = new Factory())
            {
                var updated = new BlockingCollection<int>();
                var disconnected = new BlockingCollection<ServerMonitor.DisconnectedEventArgs>();
                var monitor = ClientFixture.StartMonitor(factory, server.Port, updated, disconnected);

                // The first resource batch must arrive before the monitor's channels, servers and
                // resources are read.
                ClientFixture.Next(updated);
                Assert.Equal(new[] { 1, 2 }, monitor.GetChannels().Keys.OrderBy(k => k));
                Assert.Equal("127.0.0.1", monitor.GetServers()[StandInServer.MainServerId].Ip);
                Assert.Equal(501, monitor.GetResources().Single().Key);
                Assert.Equal("Server 101", monitor.FindServerById(StandInServer.MainServerId).Name);
                Assert.Equal("Camera 1", monitor.FindChannelByDescriptor(monitor.GetChannels()[1]).Title);
                // Activating button 999 is expected to fail with HttpRequestException.
                // GetAwaiter().GetResult() unwraps the task's exception.
                Assert.Throws<System.Net.Http.HttpRequestException>(() => monitor.FindServerById(StandInServer.MainServerId).ActivateUserButtonAsync(999).GetAwaiter().GetResult());

                monitor.Disconnect();
                // A disconnect the caller asked for is reported as kUserRequested.
                Assert.Equal(HttpApiNetWrapper.ServerMonitor.DisconnectReason.kUserRequested, ClientFixture.Next(disconnected).Reason);
            }
        }

        /// <summary>
        /// A server on a free loopback port that hands each request to answer, which writes the
        /// reply and returns false when it is done with the connection.
        /// </summary>
        static TcpListener RawServer(Func<StandInServer.Request, NetworkStream, bool> answer)
        {
            // Port 0 gives a free port, which callers read from the listener's LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Each accepted connection is served on its own background thread.
                        var client = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            try
                            {
                                using (client)
                                {
                                    var stream = client.GetStream();
                                    StandInServer.Request request;
                                    // Requests are read until the stream ends (Read returns null)
                                    // or answer returns false.
                                    while ((request = StandInServer.Request.Read(stream)) != null && answer(request, stream)) { }
                                }
                            }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static bool Send(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Always true, so an answer that only sends a reply keeps the connection open.
            return true;
        }

        /// <summary>
        /// A monitor of a server that logs in anyone and answers the resource updates through
        /// updates; check gets the monitor's batches and disconnects.
        /// </summary>
        static void RunMonitorAgainst(Func<NetworkStream, bool> updates, Action<BlockingCollection<int>, BlockingCollection<ServerMonitor.DisconnectedEventArgs>> check)
        {
            // Login always gets an empty 200. Every other request is handed to updates.
            var listener = RawServer((request, stream) => request.Path == "/clientApi/login" ? Send(stream, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n") : updates(stream));
            using (var factory = new Factory())
            {
                var updated = new BlockingCollection<int>();
                var disconnected = new BlockingCollection<ServerMonitor.DisconnectedEventArgs>();
                var monitor = ClientFixture.StartMonitor(factory, ((IPEndPoint)listener.LocalEndpoint).Port, updated, disconnected);
                // check runs while the monitor is live. The monitor is disconnected and the
                // listener stopped only after check returns.
                check(updated, disconnected);
                monitor.Disconnect();
            }
            listener.Stop();
        }

        [Fact]
        public void UpdatesRefusedWithNoChallengeAreAskedOnce()
        {
            var asked = 0;
            RunMonitorAgainst(stream =>
            {
                // Connections are served on their own threads, so the count is updated atomically.
                Interlocked.Increment(ref asked);
                // A 401 with no WWW-Authenticate header offers no challenge to answer.
                return Send(stream, "HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\n\r\n");
            }, (updated, disconnected) =>
            {
                // The monitor must give up with ConnectFailed after a single request, with no
                // retry on the refused updates.
                Assert.Equal(ServerMonitor.DisconnectKind.ConnectFailed, ClientFixture.Next(disconnected).Kind);
                Assert.Equal(1, asked);
            });
        }

        [Fact]
        public void AChunkSizeLineCutByTheEndOfARead()
        {
            var asked = 0;
            RunMonitorAgainst(stream =>
            {
                Interlocked.Increment(ref asked);
                // The second size line is longer than the first and comes in two writes.
                Send(stream, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\nC\r\n{\"Added\":{}}\r\n");
                // The pauses send "10" apart from its CRLF, so a read can end in the middle of the
                // size line.
                Thread.Sleep(300);
                Send(stream, "10");
                Thread.Sleep(300);
                Send(stream, "\r\n{\"Removed\":{  }}\r\n");
                // Blocks on a one-byte read to hold the connection open until the monitor closes
                // it. Returning false then ends the connection.
                stream.Read(new byte[1], 0, 1);
                return false;
            }, (updated, disconnected) =>
            {
                // Both chunks must arrive as separate batches, with no disconnect and only one
                // updates request.
                ClientFixture.Next(updated);
                ClientFixture.Next(updated);
                Assert.Empty(disconnected);
                Assert.Equal(1, asked);
            });
        }
    }
}
