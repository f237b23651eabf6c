/*
 * Tests external services through two APIs. The first is the client's IExternalService: register,
 * change criteria, targets, target events and actions, pushed events, and search, cancel and
 * action requests. The second is the HttpApiNetWrapper ExternalService: title change, report
 * requests, reconnecting, and a failing connect. The server keeps a per-service record of what it
 * receives. Tests read that record after each blocking call, or poll it with WaitFor when the
 * client sends without waiting. Requests started by the server arrive as service events, collected
 * into BlockingCollections on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper;
using Newtonsoft.Json.Linq;
using Vms.Client;
using VmsServer;
using Xunit;
using WrapperExternalService = HttpApiNetWrapper.ExternalServices.ExternalService;

namespace Vms.Tests
{
    public class ExternalServiceTests
    {
        /// <summary>
        /// Runs call on the UI thread and discards the result. A failure is still rethrown by
        /// RunAsync.
        /// </summary>
        static void Run(ClientFixture f, Func<Task> call) => f.Ui.RunAsync(async () => { await call(); return 0; });

        /// <summary>
        /// Polls every 50 ms until condition holds, failing the test once ClientFixture.Wait has
        /// passed.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + ClientFixture.Wait;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "the stand-in did not get it");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Makes an unregistered service with a "plate" string criterion and a "colour" value list.
        /// The list has two items, one of them without a colour.
        /// </summary>
        static IExternalService Create(VideoFixture f)
        {
            var values = new ValueListSearchCriterion { Name = "colour" };
            values.Values.Add(new ValueListSearchCriterionItem { Id = "1", Title = "Red", Color = "#f00" });
            values.Values.Add(new ValueListSearchCriterionItem { Id = "2", Title = "Any" });
            return f.Ui.Run(() => f.Client.CreateExternalService(new SearchCriterion[] { new StringSearchCriterion { Name = "plate" }, values }, "{plates}", "Plates"));
        }

        [Fact]
        public void ServiceIsRegisteredConfiguredAndUnregistered()
        {
            using (var f = new VideoFixture())
            {
                var service = Create(f);
                // Before RegisterAsync, the server reports the service as not registered.
                Assert.False(f.Ui.RunAsync(() => service.IsRegisteredAsync()).IsRegistered);
                Run(f, () => service.RegisterAsync());
                var id = f.Ui.Run(() => service.Id);
                var record = f.Server.Service(id);
                Assert.Equal("Plates", (string)record.Registration["title"]);
                Assert.Equal("{plates}", record.KnownType);
                // The criteria reach the server in the order they were given.
                Assert.Equal(new[] { "plate", "colour" }, record.Registration["searchCriteria"].Select(c => (string)c["name"]));
                Assert.True(f.Ui.RunAsync(() => service.IsRegisteredAsync()).IsRegistered);

                f.Ui.Run(() => service.SearchCriteria = new SearchCriterion[] { new StringSearchCriterion { Name = "make" } });
                // Assigning SearchCriteria marks the service Changed. SaveAsync then replaces the
                // server's criteria with "make" alone.
                Assert.True(f.Ui.Run(() => service.Changed));
                Run(f, () => service.SaveAsync());
                Assert.Equal("make", (string)record.SearchCriteria.Single()["name"]);

                var channel = f.Ui.Run(() => f.Client.Channels[1]);
                Run(f, () => service.AddTargetAsync(channel));
                // The names and titles contain & and #, which must reach the server unaltered.
                var targetEvent = f.Ui.RunAsync(() => service.CreateTargetEventAsync("seen", "Plate seen & read #1"));
                var targetAction = f.Ui.RunAsync(() => service.CreateTargetActionAsync("open&close", "Open gate"));
                // Adding channel 1 as a target records target id 1.
                Assert.Equal(new uint[] { 1 }, record.Targets);
                Assert.Equal("Plate seen & read #1", record.TargetEvents["seen"]);
                Assert.Equal("Open gate", record.TargetActions["open&close"]);
                Run(f, () => service.RemoveTargetAsync(channel));
                Run(f, () => targetEvent.RemoveAsync());
                Run(f, () => targetAction.RemoveAsync());
                Assert.Empty(record.Targets);
                Assert.Empty(record.TargetEvents);
                Assert.Empty(record.TargetActions);

                Run(f, () => service.UnregisterAsync());
                // Unregistering removes the server's record entirely.
                Assert.Null(f.Server.Service(id));
                Assert.False(f.Ui.RunAsync(() => service.IsRegisteredAsync()).IsRegistered);
            }
        }

        [Fact]
        public void ConnectedServicePushesEventsAndAnswersRequests()
        {
            using (var f = new VideoFixture())
            {
                var service = Create(f);
                var connected = new BlockingCollection<ExternalServiceConnectedEventArgs>();
                var searches = new BlockingCollection<IExternalServiceSearchRequest>();
                var cancelled = new BlockingCollection<IExternalServiceSearchRequest>();
                var actions = new BlockingCollection<IExternalServiceActionRequest>();
                // Handlers are attached on the UI thread before connecting, so no request is
                // missed.
                f.Ui.Run(() =>
                {
                    service.ExternalServiceConnected += (s, e) => connected.Add(e);
                    service.ExternalServiceSearchRequested += (s, e) => searches.Add(e.SearchRequest);
                    service.ExternalServiceSearchRequestCancelled += (s, e) => cancelled.Add(e.SearchRequest);
                    service.ExternalServiceActionRequested += (s, e) => actions.Add(e.ActionRequest);
                });
                Run(f, () => service.RegisterAsync());
                var channel = f.Ui.Run(() => f.Client.Channels[1]);
                Run(f, () => service.AddTargetAsync(channel));
                var seen = f.Ui.RunAsync(() => service.CreateTargetEventAsync("seen", "Plate seen"));
                var id = f.Ui.Run(() => service.Id);
                var record = f.Server.Service(id);

                Run(f, () => service.ConnectAsync());
                // The connect event lists the target added before connecting.
                Assert.Equal(new[] { 1 }, ClientFixture.Next(connected).TargetIds);

                var time = new DateTime(2026, 5, 1, 8, 30, 0, DateTimeKind.Utc);
                for (var i = 0; i < 2; i++)
                {
                    // The plate is computed inside the loop, so each pushed event carries its own
                    // value, one second apart.
                    var plate = $"AB{i}";
                    f.Ui.Run(() => service.PushEvent(new EventData { Target = channel, Time = time.AddSeconds(i), TargetEvents = new[] { seen }, Data = new Dictionary<string, string> { ["plate"] = plate } }));
                }
                // PushEvent returns before the server has the events, so the test polls.
                WaitFor(() => record.Events.Count == 2);
                Assert.Equal(new[] { 1u, 1u }, record.Events.Select(e => (uint)e["targetId"]));
                // Event time travels as an OLE Automation date and is converted back with
                // FromOADate.
                Assert.Equal(time.AddSeconds(1), DateTime.FromOADate((double)record.Events[1]["time"]));
                Assert.Equal("seen", (string)record.Events[0]["targetEvents"].Single());
                // eventData is itself a JSON string inside the event, so it is parsed a second
                // time.
                Assert.Equal("AB1", (string)JObject.Parse((string)record.Events[1]["eventData"])["plate"]);

                // The colour value is sent as a JSON array text, which the client must present as
                // the plain value "Red". The second request has no criteria and an empty time
                // range.
                var cookie = f.Server.SendSearchRequest(id, new Dictionary<string, string[]> { ["plate"] = new[] { "AB1" }, ["colour"] = new[] { "[\"Red\"]" } }, new uint[] { 1 }, time, time.AddHours(1));
                var second = f.Server.SendSearchRequest(id, new Dictionary<string, string[]>(), new uint[] { 1 }, time, time);
                // The two requests may arrive in either order, so the test picks the right one by
                // cookie.
                var search = new[] { ClientFixture.Next(searches), ClientFixture.Next(searches) }.Single(s => s.Cookie == cookie);
                Assert.Equal(new[] { "AB1" }, search.SearchCriteria["plate"]);
                Assert.Equal(new[] { "Red" }, search.SearchCriteria["colour"]);
                Assert.Equal(time, search.FromTime);
                f.Ui.Run(() =>
                {
                    for (var i = 0; i < 2; i++)
                        search.PushResult(new EventData { Target = channel, Time = time, TargetEvents = new[] { seen }, Data = new Dictionary<string, string> { ["n"] = $"{i}" } });
                    search.Finish();
                });
                WaitFor(() => record.Finished.ContainsKey(cookie));
                Assert.Equal(2, record.Results[cookie].Count);
                // The finish message for the search must carry Result 0.
                Assert.Equal(0, (int)JObject.Parse(record.Finished[cookie])["Result"]);

                // The second search was never finished, so cancelling it must raise the cancelled
                // event with IsCancelled set.
                f.Server.CancelSearch(id, second);
                var pending = ClientFixture.Next(cancelled);
                Assert.Equal(second, pending.Cookie);
                Assert.True(pending.IsCancelled);

                var action = f.Server.SendActionRequest(id, time, 1, 7, "open", "gate 2");
                var request = ClientFixture.Next(actions);
                // The request must expose action id 7, data "gate 2" and the event time as sent.
                Assert.Equal((7, "gate 2", time), (request.ActionId, request.ActionData, request.EventTime));
                request.Finish();
                WaitFor(() => record.Finished.ContainsKey(action));
                // Finishing the action is recorded by the server as "0".
                Assert.Equal("0", record.Finished[action]);

                f.Ui.Run(() => service.Disconnect());
            }
        }

        static WrapperExternalService CreateThroughTheWrapper(Factory factory, int port)
        {
            var config = new HttpApiConfig { Host = "127.0.0.1", Port = (ushort)port, User = StandInServer.AdminUser, Password = ClientFixture.Password };
            // Registers under title "Counts" with known type "{counts}".
            return factory.CreateExternalService(new WrapperExternalService.Config(config,
                new HttpApiNetWrapper.ApiObjects.ExternalServices.ExternalServiceRegistrationMessage { Title = "Counts", Guid = "{counts}" }, null));
        }

        /// <summary>
        /// Event data with a single entry, count = 3, used as one report result.
        /// </summary>
        class Count : EventDataImpl
        {
            protected override IEnumerable<KeyValuePair<string, string>> GetEventDataDictionary() => new[] { new KeyValuePair<string, string>("count", "3") };
        }

        [Fact]
        public void ReportRequestsAreAnsweredThroughTheWrapper()
        {
            using (var server = new StandInServer(System.Net.IPAddress.Loopback, 0, ClientFixture.Password))
            using (var factory = new Factory())
            {
                var service = CreateThroughTheWrapper(factory, server.Port);
                var reports = new BlockingCollection<WrapperExternalService.ReportEventArgs>();
                var connected = new BlockingCollection<WrapperExternalService.ConnectedEventArgs>();
                var terminated = new BlockingCollection<int>();
                service.ServiceReportRequest += (s, e) => { reports.Add(e); return Task.FromResult(0); };
                service.OnConnected += (s, e) => { connected.Add(e); return Task.FromResult(0); };
                service.Terminated += (s, e) => { terminated.Add(0); return Task.FromResult(0); };
                service.Connect().Wait(ClientFixture.Wait);
                // Connect is waited on for up to ClientFixture.Wait. The connect event must carry
                // server version 1.
                Assert.Equal(1u, ClientFixture.Next(connected).ConnectResponse.ServerVersion);
                service.SetTitleAsync("Counts & sums").Wait();
                // The new title, including &, must reach the server's registration unchanged.
                Assert.Equal("Counts & sums", (string)server.Service((int)service.Id).Registration["title"]);

                var from = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
                // Asks for a one-day report on target 1. The cookie returned here must come back
                // on the request the service receives.
                var cookie = server.SendReportRequest((int)service.Id, new uint[] { 1 }, from, from.AddDays(1), "{}");
                var report = ClientFixture.Next(reports);
                Assert.Equal(cookie, report.Notification.Request.Cookie);
                Assert.Equal(from, report.Notification.Request.FromTime);
                // The wrapper takes the event time as an OLE Automation date.
                report.Response.PushResult(new Count { Target = 1, Time = from.ToOADate() });
                report.Response.Finish();
                WaitFor(() => server.Service((int)service.Id).Finished.ContainsKey(cookie));
                // The stored result is JSON whose eventData is itself JSON, hence the nested parse
                // to reach count.
                Assert.Equal("3", (string)JObject.Parse((string)JObject.Parse(server.Service((int)service.Id).Results[cookie].Single())["eventData"])["count"]);

                // Connecting again ends the session before it.
                service.Connect().Wait(ClientFixture.Wait);
                // The second Connect must raise Terminated for the earlier session within 5
                // seconds.
                Assert.True(terminated.TryTake(out _, TimeSpan.FromSeconds(5)));
                service.Terminate();
            }
        }

        [Fact]
        public void AFailedConnectIsTriedAgain()
        {
            using (var factory = new Factory())
            {
                // Nothing listens on this port.
                var service = CreateThroughTheWrapper(factory, ClientFixture.FreePort());
                for (var i = 0; i < 2; i++)
                    Assert.ThrowsAny<Exception>(() => service.Connect().GetAwaiter().GetResult());
                service.Terminate();
            }
        }
    }
}
