// Stand-in for the video-management server that the client library talks to; no such server can
// be had here. HTTP/1.1 on raw sockets with Digest auth (realm CMSSystem), serving the requests
// that the library makes, from its own small store. Not the real server: see README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer : IDisposable
    {
        public const int MainServerId = 101;
        public const string Realm = "CMSSystem";
        public const string AdminUser = "admin";
        /// <summary>
        /// PanTilt, Zoom, Focus, AutoFocus, Iris, AutoIris, preset and tour flags.
        /// </summary>
        public const int FullPtz = 0x3FFC;

        public int ServerId { get; }
        public IPAddress Address { get; }
        public int Port { get; }
        public List<int> ButtonActivations { get; } = new List<int>();

        private readonly TcpListener _listener;
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _ha1ByUser = new Dictionary<string, string>();
        private readonly List<JObject> _servers = new List<JObject>();
        private readonly Dictionary<int, JObject> _channels = new Dictionary<int, JObject>();
        private readonly List<JObject> _resources = new List<JObject>();
        private readonly List<BlockingCollection<string>> _updateSubscribers = new List<BlockingCollection<string>>();
        private volatile bool _stopped;

        /// <summary>
        /// Main server 101 serves two channels (1 with PTZ, presets and tours; 2 without) and a
        /// user button; secondServer lists server 102 there. Any other id serves one channel of
        /// its own.
        /// </summary>
        public StandInServer(IPAddress address, int port, string adminPassword, int serverId = MainServerId, IPAddress secondServer = null)
        {
            Address = address;
            ServerId = serverId;
            _ha1ByUser[AdminUser] = Md5Hex($"{AdminUser}:{Realm}:{adminPassword}");
            AddAdmin();
            _servers.Add(Server(serverId, address));
            if (serverId == MainServerId)
            {
                if (secondServer != null)
                    _servers.Add(Server(serverId + 1, secondServer));
                AddChannel(1, "Camera 1", FullPtz);
                AddChannel(2, "Camera 2", 0);
                _resources.Add(new JObject { ["Id"] = 501, ["Title"] = "Button 1", ["Type"] = 101, ["Server"] = 0 });
            }
            else
            {
                AddChannel(serverId - MainServerId + 2, $"Camera {serverId - MainServerId + 2}", 0);
            }
            _listener = new TcpListener(address, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "stand-in accept" }.Start();
        }

        private static JObject Server(int id, IPAddress ip) => new JObject { ["Id"] = id, ["Name"] = $"Server {id}", ["Ip"] = ip.ToString() };

        private void AddChannel(int id, string title, int ptz)
        {
            var presets = ptz == 0 ? new JArray() : new JArray(new JObject { ["Id"] = 1, ["Title"] = "Gate" }, new JObject { ["Id"] = 2, ["Title"] = "Yard" });
            var tours = ptz == 0 ? new JArray() : new JArray(new JObject { ["Id"] = 1, ["Title"] = "Round" });
            _channels[id] = new JObject
            {
                ["Id"] = id,
                ["Guid"] = new Guid(id, 0, 0, new byte[8]).ToString(),
                ["Title"] = title,
                ["Server"] = ServerId,
                ["PtzCapabilities"] = ptz,
                ["PtzPresets"] = presets,
                ["PtzTours"] = tours,
                ["ArchiveServers"] = new JArray(ServerId),
                ["ArchiveServerStreams"] = new JArray(new JObject { ["Id"] = ServerId, ["Streams"] = 3 })
            };
        }

        /// <summary>
        /// Adds a channel, or renames one that exists, and tells connected clients.
        /// </summary>
        public void UpdateChannel(int id, string title)
        {
            lock (_sync)
            {
                if (_channels.ContainsKey(id))
                    _channels[id]["Title"] = title;
                else
                    AddChannel(id, title, 0);
                Publish(new JObject { ["Updated"] = new JObject { ["Channels"] = new JArray(_channels[id]) } });
            }
        }

        public void RemoveChannel(int id)
        {
            lock (_sync)
            {
                _channels.Remove(id);
                Publish(new JObject { ["Removed"] = new JObject { ["Channels"] = new JArray(id) } });
            }
        }

        /// <summary>
        /// Stops listing a server, and tells connected clients.
        /// </summary>
        public void RemoveServer(int id)
        {
            lock (_sync)
            {
                _servers.RemoveAll(s => (int)s["Id"] == id);
                Publish(new JObject { ["Removed"] = new JObject { ["Servers"] = new JArray(id) } });
            }
        }

        /// <summary>
        /// Ends every resource update stream and forgets the archive sessions, as when the server
        /// drops its sessions.
        /// </summary>
        public void DropSessions()
        {
            lock (_sync)
                foreach (var subscriber in _updateSubscribers)
                    subscriber.CompleteAdding();
            lock (_archiveSessions)
                _archiveSessions.Clear();
        }

        private void Publish(JObject update)
        {
            foreach (var subscriber in _updateSubscribers)
                subscriber.TryAdd(update.ToString(Formatting.None));
        }

        private string Everything() => new JObject
        {
            ["Added"] = new JObject
            {
                ["Servers"] = new JArray(_servers),
                ["Channels"] = new JArray(_channels.Values),
                ["Resources"] = new JArray(_resources)
            }
        }.ToString(Formatting.None);

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            DropSessions();
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "stand-in connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var input = new BufferedStream(stream);
                    while (!_stopped)
                    {
                        var request = Request.Read(input);
                        if (request == null)
                            return;
                        if (!request.IsPush && !Authorized(request))
                        {
                            Write(stream, 401, "Unauthorized", "", null,
                                $"WWW-Authenticate: Digest realm=\"{Realm}\", nonce=\"{Guid.NewGuid():N}\", qop=\"auth\", opaque=\"{Guid.NewGuid():N}\", algorithm=MD5\r\n");
                            continue;
                        }
                        if (!Route(request, client, stream))
                            return;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Answers one request; false when the connection is done with.
        /// </summary>
        private bool Route(Request request, TcpClient client, NetworkStream stream)
        {
            var parts = request.Path.Trim('/').Split('/');
            int.TryParse(parts.Length > 1 ? parts[1] : "", out var id);
            int.TryParse(parts.Length > 2 ? parts[2] : "", out var id2);
            switch (parts[0])
            {
                case "clientApi" when request.Path == "/clientApi/login":
                    return WriteJson(stream, new JObject());
                case "clientApi" when request.Path == "/clientApi/resources/updates":
                    StreamUpdates(client, stream);
                    return false;
                case "userButton" when parts.Length == 3 && parts[2] == "activate" && _resources.Any(r => (int)r["Id"] == id):
                    lock (ButtonActivations)
                        ButtonActivations.Add(id);
                    return WriteJson(stream, new JObject());
                case "v2" when parts.Length == 4 && parts[1] == "live" && _channels.ContainsKey(id2):
                    StreamLive(stream, id2, parts[3] == "mainStream");
                    return false;
            }
            return RouteMore(request, parts, id, client, stream);
        }

        private partial bool RouteMore(Request request, string[] parts, int id, TcpClient client, NetworkStream stream);

        private void StreamUpdates(TcpClient client, NetworkStream stream)
        {
            var queue = new BlockingCollection<string>();
            string first;
            lock (_sync)
            {
                first = Everything();
                _updateSubscribers.Add(queue);
            }
            try
            {
                Write(stream, 200, "OK", Chunk(first), "application/json", "Transfer-Encoding: chunked\r\n", streamed: true);
                while (!_stopped && !queue.IsCompleted)
                {
                    if (queue.TryTake(out var update, 500))
                        WriteRaw(stream, Encoding.UTF8.GetBytes(Chunk(update)));
                    else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                        break;
                }
            }
            finally
            {
                lock (_sync)
                    _updateSubscribers.Remove(queue);
            }
        }

        private static string Chunk(string message) => $"{Encoding.UTF8.GetByteCount(message):X}\r\n{message}\r\n";

        private bool Authorized(Request request)
        {
            var header = request.Header("Authorization");
            if (header == null || !header.StartsWith("Digest "))
                return false;
            var fields = Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string ha1;
            lock (_ha1ByUser)
                if (!fields.TryGetValue("username", out var user) || !_ha1ByUser.TryGetValue(user, out ha1))
                    return false;
            fields.TryGetValue("uri", out var uri);
            fields.TryGetValue("nonce", out var nonce);
            fields.TryGetValue("response", out var response);
            var ha2 = Md5Hex($"{request.Method}:{uri}");
            var expected = fields.TryGetValue("qop", out var qop)
                ? Md5Hex($"{ha1}:{nonce}:{fields["nc"]}:{fields["cnonce"]}:{qop}:{ha2}")
                : Md5Hex($"{ha1}:{nonce}:{ha2}");
            return expected == response;
        }

        public static string Md5Hex(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static bool WriteJson(NetworkStream stream, JToken body, int status = 200)
        {
            Write(stream, status, status == 200 ? "OK" : "Error", body.ToString(Formatting.None), "application/json");
            return true;
        }

        /// <summary>
        /// The whole header and the start of the body go out in one write; a streamed body has no
        /// length.
        /// </summary>
        private static void Write(NetworkStream stream, int status, string reason, string body, string contentType, string headers = "", bool streamed = false)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status} {reason}\r\n" + (contentType == null ? "" : $"Content-Type: {contentType}\r\n") + headers
                       + (streamed ? "" : $"Content-Length: {bodyBytes.Length}\r\n") + "\r\n";
            WriteRaw(stream, Encoding.ASCII.GetBytes(head).Concat(bodyBytes).ToArray());
        }

        private static void WriteRaw(NetworkStream stream, byte[] data)
        {
            lock (stream)
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// One HTTP request as read off the socket.
        /// </summary>
        public class Request
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Query = new Dictionary<string, string>();
            public List<string> Headers = new List<string>();
            public byte[] Body = new byte[0];
            /// <summary>
            /// The connection, for a push request's body that is read as it comes.
            /// </summary>
            public System.IO.Stream Input;

            public string Header(string name) => Headers.Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Substring(name.Length + 1).Trim()).FirstOrDefault();

            /// <summary>
            /// A raw POST of multipart/mixed parts with no length, sent without auth.
            /// </summary>
            public bool IsPush => Method == "POST" && Header("Content-Length") == null && (Header("Content-Type") ?? "").StartsWith("multipart/mixed");

            public string BodyText => Encoding.UTF8.GetString(Body);

            public static Request Read(System.IO.Stream input)
            {
                var head = new List<byte>();
                while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 4] != '\r')
                {
                    var b = input.ReadByte();
                    if (b < 0)
                        return null;
                    head.Add((byte)b);
                }
                var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var first = lines[0].Split(' ');
                var target = first[1].Split(new[] { '?' }, 2);
                var request = new Request { Method = first[0], Path = target[0], Headers = lines.Skip(1).ToList() };
                if (target.Length > 1)
                    foreach (var pair in target[1].Split('&').Select(p => p.Split(new[] { '=' }, 2)))
                        request.Query[pair[0]] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                if (request.IsPush)
                    request.Input = input;
                else if (int.TryParse(request.Header("Content-Length"), out var length))
                {
                    request.Body = new byte[length];
                    for (var read = 0; read < length;)
                    {
                        var n = input.Read(request.Body, read, length - read);
                        if (n <= 0)
                            return null;
                        read += n;
                    }
                }
                return request;
            }

            internal static bool EndsWith(List<byte> data, byte[] end)
                => data.Count >= end.Length && !end.Where((b, i) => data[data.Count - end.Length + i] != b).Any();
        }
    }
}
