// Stand-in for the video-management server: external services under
// /clientApi/externalServices, kept in memory; calls on this class send them search, cancel,
// action and report requests (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer
    {
        /// <summary>
        /// A registered external service and what it told the server.
        /// </summary>
        public class ExternalServiceRecord
        {
            public int Id;
            public JObject Registration;
            public string KnownType;
            public JToken SearchCriteria;
            public readonly List<uint> Targets = new List<uint>();
            public readonly Dictionary<string, string> TargetEvents = new Dictionary<string, string>();
            public readonly Dictionary<string, string> TargetActions = new Dictionary<string, string>();
            public readonly List<JObject> Events = new List<JObject>();
            /// <summary>
            /// Request cookie → the results pushed for it, and the text that finished it.
            /// </summary>
            public readonly Dictionary<int, List<string>> Results = new Dictionary<int, List<string>>();
            public readonly Dictionary<int, string> Finished = new Dictionary<int, string>();
            internal string PushToken, NotificationToken;
            internal BlockingCollection<string> Notifications = new BlockingCollection<string>();
        }

        private readonly Dictionary<int, ExternalServiceRecord> _services = new Dictionary<int, ExternalServiceRecord>();
        private int _lastCookie;

        public ExternalServiceRecord Service(int id)
        {
            lock (_services)
                return _services.TryGetValue(id, out var service) ? service : null;
        }

        /// <summary>
        /// Sends a notification to a connected service and returns its cookie.
        /// </summary>
        private int Notify(int serviceId, int type, JObject request)
        {
            var cookie = (int)request["Cookie"];
            var service = Service(serviceId);
            lock (_services)
                service.Results[cookie] = new List<string>();
            service.Notifications.Add(new JObject { ["Type"] = type, ["Request"] = request }.ToString(Newtonsoft.Json.Formatting.None));
            return cookie;
        }

        private int NextCookie() => System.Threading.Interlocked.Increment(ref _lastCookie);

        /// <summary>
        /// criteria: name → values; times go as Unix ms.
        /// </summary>
        public int SendSearchRequest(int serviceId, IDictionary<string, string[]> criteria, uint[] targets, DateTime from, DateTime till)
            => Notify(serviceId, 1, new JObject
            {
                ["Cookie"] = NextCookie(),
                ["FromTs"] = new DateTimeOffset(from).ToUnixTimeMilliseconds(),
                ["TillTs"] = new DateTimeOffset(till).ToUnixTimeMilliseconds(),
                ["Criteria"] = new JArray(criteria.Select(c => new JObject { ["Name"] = c.Key, ["Values"] = new JArray(c.Value) })),
                ["Targets"] = new JArray(targets)
            });

        public void CancelSearch(int serviceId, int cookie) => Notify(serviceId, 2, new JObject { ["Cookie"] = cookie });

        public int SendActionRequest(int serviceId, DateTime eventTime, uint eventSourceId, uint actionId, string action, string actionData)
            => Notify(serviceId, 3, new JObject
            {
                ["Cookie"] = NextCookie(), ["EventTime"] = eventTime.Ticks, ["EventSourceId"] = eventSourceId, ["ActionId"] = actionId,
                ["Action"] = action, ["ActionData"] = actionData
            });

        public int SendReportRequest(int serviceId, uint[] targets, DateTime from, DateTime till, string config)
            => Notify(serviceId, 4, new JObject
            {
                ["Cookie"] = NextCookie(),
                ["FromTs"] = new DateTimeOffset(from).ToUnixTimeMilliseconds(),
                ["TillTs"] = new DateTimeOffset(till).ToUnixTimeMilliseconds(),
                ["Targets"] = new JArray(targets), ["Interval"] = 2, ["DayMask"] = 127, ["Config"] = config
            });

        private bool ExternalServices(Request request, string[] parts, TcpClient client, NetworkStream stream)
        {
            if (int.TryParse(parts[2], out var id))
            {
                var service = Service(id);
                if (service == null || parts.Length < 4)
                    return WriteJson(stream, new JObject(), 404);
                return ExternalService(request, parts[3], service, client, stream);
            }
            request.Query.TryGetValue("id", out var idText);
            int.TryParse(idText, out id);
            lock (_services)
            {
                _services.TryGetValue(id, out var known);
                switch (parts[2])
                {
                    case "registerExternalService":
                        id = _services.Keys.DefaultIfEmpty(0).Max() + 1;
                        _services[id] = new ExternalServiceRecord { Id = id, Registration = JObject.Parse(request.BodyText), KnownType = request.Header("X-Known-Type") };
                        Write(stream, 200, "OK", id.ToString(), "text/plain");
                        return true;
                    case "isExternalServiceRegistered":
                        return WriteJson(stream, known != null);
                    case "unregisterExternalService" when known != null:
                        _services.Remove(id);
                        return NoContent(stream);
                    case "updateExternalServiceSearchCriteria" when known != null:
                        known.SearchCriteria = JObject.Parse(request.BodyText)["searchCriteria"];
                        return NoContent(stream);
                    case "setExternalServiceTitle" when known != null:
                        known.Registration["title"] = request.Query["title"];
                        return NoContent(stream);
                }
            }
            return WriteJson(stream, new JObject(), 404);
        }

        private static bool NoContent(NetworkStream stream)
        {
            Write(stream, 204, "No Content", "", null);
            return true;
        }

        private bool ExternalService(Request request, string verb, ExternalServiceRecord service, TcpClient client, NetworkStream stream)
        {
            var query = request.Query;
            lock (_services)
            {
                switch (verb)
                {
                    case "connectExternalService":
                        service.PushToken = Guid.NewGuid().ToString("N");
                        service.NotificationToken = Guid.NewGuid().ToString("N");
                        return WriteJson(stream, new JObject
                        {
                            ["Title"] = service.Registration["title"], ["PushToken"] = service.PushToken, ["NotificationToken"] = service.NotificationToken,
                            ["Targets"] = new JArray(service.Targets), ["Events"] = new JArray(service.TargetEvents.Keys),
                            ["Version"] = 1, ["VersionText"] = "1", ["ServerVersion"] = 1
                        });
                    case "addTarget":
                        service.Targets.Add(uint.Parse(query["targetId"]));
                        return NoContent(stream);
                    case "removeTarget":
                        service.Targets.Remove(uint.Parse(query["targetId"]));
                        return NoContent(stream);
                    case "addTargetEvent":
                        service.TargetEvents[query["type"]] = query["title"];
                        return NoContent(stream);
                    case "removeTargetEvent":
                        service.TargetEvents.Remove(query["type"]);
                        return NoContent(stream);
                    case "addTargetAction":
                        service.TargetActions[query["id"]] = query["title"];
                        return NoContent(stream);
                    case "removeTargetAction":
                        service.TargetActions.Remove(query["id"]);
                        return NoContent(stream);
                }
            }
            switch (verb)
            {
                case "retrieveExternalServiceSearchRequests" when query["token"] == service.NotificationToken:
                    var queue = service.Notifications = new BlockingCollection<string>();
                    StreamNotifications(client, stream, queue);
                    return false;
                case "pushExternalServiceEvents" when query["token"] == service.PushToken:
                    ReadPush(request, part => AddResult(service.Events, part), last => { });
                    return false;
                case "pushExternalServiceSearchRequestResponse":
                case "pushActionRequestResponse":
                    var cookie = int.Parse(query["cookie"]);
                    lock (_services)
                        if (!service.Results.ContainsKey(cookie))
                            service.Results[cookie] = new List<string>();
                    ReadPush(request, part => AddResult(service.Results[cookie], part), last => { lock (_services) service.Finished[cookie] = last; });
                    return false;
            }
            return WriteJson(stream, new JObject(), 404);
        }

        private void AddResult<T>(List<T> list, string part)
        {
            lock (_services)
                list.Add(typeof(T) == typeof(JObject) ? (T)(object)JObject.Parse(part) : (T)(object)part);
        }

        /// <summary>
        /// Multipart messages: the body starts with the delimiter, and each message is followed
        /// by one, written at once.
        /// </summary>
        private void StreamNotifications(TcpClient client, NetworkStream stream, BlockingCollection<string> queue)
        {
            const string boundary = "notification-boundary";
            var delimiter = $"--{boundary}\r\n\r\n";
            Write(stream, 200, "OK", delimiter, $"multipart/mixed; boundary={boundary}", streamed: true);
            while (!_stopped)
            {
                if (queue.TryTake(out var message, 500))
                {
                    var messages = $"{message}\r\n{delimiter}";
                    while (queue.TryTake(out message))
                        messages += $"{message}\r\n{delimiter}";
                    WriteRaw(stream, Encoding.UTF8.GetBytes(messages));
                }
                else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                    return;
            }
        }

        /// <summary>
        /// Reads a push request's parts as they come: each part followed by a delimiter goes to
        /// part; what stands between the last delimiter and the closing one goes to last.
        /// </summary>
        private static void ReadPush(Request request, Action<string> part, Action<string> last)
        {
            var boundary = Regex.Match(request.Header("Content-Type"), "boundary=([^;\\s]+)").Groups[1].Value;
            var delimiter = Encoding.ASCII.GetBytes($"\r\n--{boundary}\r\n\r\n");
            var end = Encoding.ASCII.GetBytes($"\r\n--{boundary}--");
            // The blank line that ends the header is the first delimiter's leading line break.
            var data = new List<byte>(Encoding.ASCII.GetBytes("\r\n"));
            var first = true;
            int b;
            while ((b = request.Input.ReadByte()) >= 0)
            {
                data.Add((byte)b);
                if (Request.EndsWith(data, delimiter))
                {
                    if (!first)
                        part(Encoding.UTF8.GetString(data.ToArray(), 0, data.Count - delimiter.Length));
                    first = false;
                    data.Clear();
                }
                else if (Request.EndsWith(data, end))
                {
                    last(Encoding.UTF8.GetString(data.ToArray(), 0, data.Count - end.Length));
                    return;
                }
            }
        }
    }
}
