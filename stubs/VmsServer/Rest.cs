// Stand-in for the video-management server: PTZ, bookmarks and exports of its channels, kept in
// memory (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer
    {
        /// <summary>
        /// What a channel's PTZ was last told.
        /// </summary>
        public class PtzState
        {
            public float Pan, Tilt, Zoom, Focus, Iris;
            public bool AutoFocus, AutoIris;
            public int? Preset, Tour;
        }

        public const string ExportNotReady = "0x81450003";
        /// <summary>
        /// Each status request of an export session moves it on by this much, up to 100.
        /// </summary>
        public const float ExportStep = 25;

        private readonly Dictionary<int, PtzState> _ptz = new Dictionary<int, PtzState>();
        private readonly List<JObject> _bookmarks = new List<JObject>();
        private readonly Dictionary<string, JObject> _exports = new Dictionary<string, JObject>();

        public PtzState Ptz(int channelId)
        {
            lock (_ptz)
                return _ptz.TryGetValue(channelId, out var state) ? state : _ptz[channelId] = new PtzState();
        }

        private partial bool RouteRest(Request request, string[] parts, int id, TcpClient client, NetworkStream stream)
        {
            if (parts.Length == 3 && _channels.ContainsKey(id))
            {
                switch (parts[0])
                {
                    case "ptz":
                        return Ptz(request, parts[2], id, stream);
                    case "bookmark":
                        return Bookmark(request, parts[2], id, stream);
                    case "export":
                        return Export(request, parts[2], id, stream);
                }
            }
            return RouteUsers(request, parts, id, client, stream);
        }

        private partial bool RouteUsers(Request request, string[] parts, int id, TcpClient client, NetworkStream stream);

        private static float Number(Request request, string name) => float.Parse(request.Query[name], CultureInfo.InvariantCulture);

        private bool Ptz(Request request, string verb, int channelId, NetworkStream stream)
        {
            if (((int)_channels[channelId]["PtzCapabilities"] & FullPtz) == 0)
                return WriteJson(stream, new JObject(), 403);
            var state = Ptz(channelId);
            lock (_ptz)
            {
                switch (verb)
                {
                    case "panTilt":
                        state.Pan = Number(request, "pan");
                        state.Tilt = Number(request, "tilt");
                        break;
                    case "zoom":
                        state.Zoom = Number(request, "speed");
                        break;
                    case "focus":
                        state.Focus = Number(request, "speed");
                        state.AutoFocus = false;
                        break;
                    case "iris":
                        state.Iris = Number(request, "speed");
                        state.AutoIris = false;
                        break;
                    case "autoFocus":
                        state.AutoFocus = true;
                        break;
                    case "autoIris":
                        state.AutoIris = true;
                        break;
                    case "activatePreset":
                        state.Preset = int.Parse(request.Query["id"]);
                        break;
                    case "activateTour":
                        state.Tour = int.Parse(request.Query["id"]);
                        break;
                    case "deactivateTour":
                        state.Tour = null;
                        break;
                    default:
                        return WriteJson(stream, new JObject(), 404);
                }
            }
            return WriteJson(stream, new JObject());
        }

        /// <summary>
        /// add takes a bookmark as JSON; list gives those of the channel from..to, ordered by
        /// time (olderFirst or newerFirst), at most limit of them when limit is above 0.
        /// </summary>
        private bool Bookmark(Request request, string verb, int channelId, NetworkStream stream)
        {
            lock (_bookmarks)
            {
                if (verb == "add")
                {
                    var bookmark = JObject.Parse(request.BodyText);
                    bookmark["Id"] = _bookmarks.Count + 1;
                    bookmark["ObjectId"] = channelId;
                    bookmark["Created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    _bookmarks.Add(bookmark);
                    return WriteJson(stream, new JObject { ["Id"] = bookmark["Id"] });
                }
                if (verb != "list")
                    return WriteJson(stream, new JObject(), 404);
                long from = long.Parse(request.Query["from"]), to = long.Parse(request.Query["to"]);
                var limit = int.Parse(request.Query["limit"]);
                var found = _bookmarks.Where(b => (int)b["ObjectId"] == channelId && (long)b["From"] >= from && (long)b["From"] <= to);
                found = request.Query["order"] == "olderFirst" ? found.OrderBy(b => (long)b["From"]) : found.OrderByDescending(b => (long)b["From"]);
                return WriteJson(stream, new JArray(limit > 0 ? found.Take(limit) : found));
            }
        }

        /// <summary>
        /// create makes a session of the archive frames from..to; each status request moves it on,
        /// and once generated, download gives the frames' JPEG pictures one after another.
        /// </summary>
        private bool Export(Request request, string verb, int channelId, NetworkStream stream)
        {
            lock (_exports)
            {
                if (verb == "create")
                {
                    var description = JObject.Parse(request.BodyText);
                    long from = (long)description["from"], to = (long)description["to"];
                    if (from > to || to < ArchiveFrom || from > ArchiveTo)
                        return WriteJson(stream, new JObject { ["ReasonCode"] = 2, ["ReasonText"] = "No archive in the range" }, 400);
                    var session = Guid.NewGuid().ToString("N");
                    _exports[session] = new JObject
                    {
                        ["SessionId"] = session, ["Channel"] = channelId, ["Progress"] = 0f, ["WorkStarted"] = false, ["Generated"] = false,
                        ["RequestedStartTime"] = from, ["RequestedEndTime"] = to, ["FileExtension"] = "mjpg", ["Title"] = $"Camera {channelId} export"
                    };
                    return WriteJson(stream, new JObject { ["SessionId"] = session });
                }
                if (!_exports.TryGetValue(request.Query["sessionId"] ?? "", out var export) || (int)export["Channel"] != channelId)
                    return WriteJson(stream, new JObject { ["ReasonCode"] = 1, ["ReasonText"] = "No such export" }, 404);
                switch (verb)
                {
                    case "status":
                        var progress = Math.Min(100, (float)export["Progress"] + ExportStep);
                        export["Progress"] = progress;
                        export["WorkStarted"] = true;
                        export["Generated"] = progress >= 100;
                        return WriteJson(stream, export);
                    case "destroy":
                        _exports.Remove((string)export["SessionId"]);
                        return WriteJson(stream, new JObject());
                    case "download" when (bool)export["Generated"]:
                        var file = ExportFile(channelId, (long)export["RequestedStartTime"], (long)export["RequestedEndTime"]);
                        var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {file.Length}\r\n\r\n";
                        WriteRaw(stream, System.Text.Encoding.ASCII.GetBytes(head).Concat(file).ToArray());
                        return true;
                    case "download":
                        return WriteJson(stream, new JObject { ["ReasonCode"] = 3, ["ReasonText"] = $"Not generated ({ExportNotReady})" }, 409);
                }
                return WriteJson(stream, new JObject(), 404);
            }
        }

        public byte[] ExportFile(int channelId, long from, long to)
        {
            var file = new MemoryStream();
            var first = (int)(Math.Max(0, from - ArchiveFrom) / ArchiveFrameMs);
            var last = (int)(Math.Min(to, ArchiveTo) - ArchiveFrom) / ArchiveFrameMs;
            for (var n = first; n <= last; n++)
            {
                var picture = DrawFrame(channelId, SubSize, n, ArchiveFrom + n * ArchiveFrameMs);
                file.Write(picture, 0, picture.Length);
            }
            return file.ToArray();
        }
    }
}
