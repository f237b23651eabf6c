using System;
using System.Linq;
using System.Threading;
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
                var connected = f.Collect<NotificationConnectedEventArgs>((c, h) => c.NotificationConnected += h);
                var channels = f.Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
                var buttons = f.Collect<UserButtonsUpdatedEventArgs>((c, h) => c.UserButtonsUpdated += h);
                f.Connect();

                Assert.Equal($"127.0.0.1:{f.Server.Port}", ClientFixture.Next(connected).Location);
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
                Assert.Equal(DisconnectReason.Unauthorized, ClientFixture.Next(disconnected).Reason);
            }
        }

        [Fact]
        public void NoServerIsConnectError()
        {
            using (var f = new ClientFixture())
            {
                var disconnected = f.Collect<NotificationDisconnectedEventArgs>((c, h) => c.NotificationDisconnected += h);
                var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                free.Start();
                var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                f.Connect(port: port);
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
                f.NextWhere(channels, e => e.Values.Count == 3);
                Assert.Equal("Camera 3", f.Ui.Run(() => f.Client.Channels[3].Title));
                Assert.Equal($"127.0.0.2:{f.Server.Port}", f.Ui.Run(() => f.Client.Channels[3].Location));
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
                Assert.False(channels.TryTake(out _, TimeSpan.FromSeconds(2)));
                Assert.Empty(disconnected);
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

                for (var i = 0; i < 3; i++)
                    f.Ui.RunAsync(async () => { await f.Client.UserButtons[501].ClickAsync(); return 0; });
                Assert.Equal(new[] { 501, 501, 501 }, f.Server.ButtonActivations);
            }
        }

        [Fact]
        public void FactoryMonitorReportsServersChannelsAndItsDisconnect()
        {
            using (var server = new StandInServer(System.Net.IPAddress.Loopback, 0, ClientFixture.Password))
            using (var factory = new HttpApiNetWrapper.Factory())
            {
                var location = new HttpApiNetWrapper.HttpApiLocation { Host = "127.0.0.1", Port = (ushort)server.Port, User = StandInServer.AdminUser, Password = ClientFixture.Password };
                var monitor = factory.CreateServerMonitor(new HttpApiNetWrapper.ServerMonitor.Config { Location = location });
                var updated = new System.Collections.Concurrent.BlockingCollection<int>();
                var disconnected = new System.Collections.Concurrent.BlockingCollection<HttpApiNetWrapper.ServerMonitor.DisconnectedEventArgs>();
                monitor.OnResourcesUpdated += (s, e) => { updated.Add(0); return System.Threading.Tasks.Task.FromResult(0); };
                monitor.OnDisconnected += (s, e) => { disconnected.Add(e); return System.Threading.Tasks.Task.FromResult(0); };
                monitor.BeginConnect();

                ClientFixture.Next(updated);
                Assert.Equal(new[] { 1, 2 }, monitor.GetChannels().Keys.OrderBy(k => k));
                Assert.Equal("127.0.0.1", monitor.GetServers()[StandInServer.MainServerId].Ip);
                Assert.Equal(501, monitor.GetResources().Single().Key);
                Assert.Equal("Server 101", monitor.FindServerById(StandInServer.MainServerId).Name);
                Assert.Equal("Camera 1", monitor.FindChannelByDescriptor(monitor.GetChannels()[1]).Title);

                monitor.Disconnect();
                Assert.Equal(HttpApiNetWrapper.ServerMonitor.DisconnectReason.kUserRequested, ClientFixture.Next(disconnected).Reason);
            }
        }
    }
}
