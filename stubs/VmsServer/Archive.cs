// Stand-in for the video-management server: the archive it serves. Each channel has a recorded
// span that ends when the server started, of frames it draws on demand (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer
    {
        public static readonly TimeSpan ArchiveSpan = TimeSpan.FromMinutes(10);
        public const int ArchiveFrameMs = 40;
        public const int KeyFrameInterval = 5;
        public const string NoArchive = "0x81450002";

        /// <summary>
        /// The recorded span, in Unix ms: From is the first frame, To the last.
        /// </summary>
        public long ArchiveFrom => ArchiveTo - (long)ArchiveSpan.TotalMilliseconds;
        public long ArchiveTo { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / ArchiveFrameMs * ArchiveFrameMs;
        private int ArchiveFrames => (int)(ArchiveSpan.TotalMilliseconds / ArchiveFrameMs) + 1;

        /// <summary>
        /// Archive session id → first frame of the group it sent last.
        /// </summary>
        private readonly Dictionary<string, int> _archiveSessions = new Dictionary<string, int>();

        /// <summary>
        /// How many stream requests (startStream, continueStream, ...) came.
        /// </summary>
        public int ArchiveRequests { get; private set; }

        /// <summary>
        /// The time of a recorded frame whose data is not an image, as in a damaged recording.
        /// </summary>
        public long UndecodableFrameTime { get; set; } = -1;

        private partial bool RouteMore(Request request, string[] parts, int id, TcpClient client, NetworkStream stream)
        {
            if (parts.Length == 3 && parts[0] == "archive" && parts[2] == "boundaries" && _channels.ContainsKey(id))
                return WriteJson(stream, new JObject { ["From"] = ArchiveFrom, ["To"] = ArchiveTo });
            if (request.Path == "/v2/removeSession")
            {
                lock (_archiveSessions)
                    _archiveSessions.Remove(request.Query["sessionId"]);
                return WriteJson(stream, new JObject());
            }
            if (parts.Length == 4 && parts[0] == "v2" && parts[1] == "archive" && int.TryParse(parts[2], out var channelId) && _channels.ContainsKey(channelId))
                return ServeArchive(request, parts[3], channelId, stream);
            return RouteRest(request, parts, id, client, stream);
        }

        private partial bool RouteRest(Request request, string[] parts, int id, TcpClient client, NetworkStream stream);

        /// <summary>
        /// createSession gives a session id; startStream, continueStream and
        /// continueStreamBackwards each send one group of frames from a key frame.
        /// </summary>
        private bool ServeArchive(Request request, string verb, int channelId, NetworkStream stream)
        {
            if (verb == "createSession")
            {
                var session = Guid.NewGuid().ToString("N");
                lock (_archiveSessions)
                    _archiveSessions[session] = -1;
                Write(stream, 200, "OK", session, "text/plain");
                return true;
            }
            var sessionId = request.Header("ApiSessionId");
            int first;
            lock (_archiveSessions)
            {
                ArchiveRequests++;
                if (sessionId == null || !_archiveSessions.TryGetValue(sessionId, out var last))
                    return WriteJson(stream, new JObject(), 404);
                switch (verb)
                {
                    case "startStream":
                        var time = long.Parse(request.Query["time"]);
                        first = time > ArchiveTo ? -1 : (int)(Math.Max(0, time - ArchiveFrom) / ArchiveFrameMs) / KeyFrameInterval * KeyFrameInterval;
                        break;
                    case "continueStream":
                        first = last + KeyFrameInterval;
                        break;
                    case "continueStreamBackwards":
                        first = last - KeyFrameInterval;
                        break;
                    default:
                        return WriteJson(stream, new JObject(), 404);
                }
                if (first < 0 || first >= ArchiveFrames)
                {
                    Write(stream, 404, "Not Found", "", "text/plain", $"X-VMS-Error: {NoArchive}\r\n");
                    return true;
                }
                _archiveSessions[sessionId] = first;
            }
            var delimiter = Encoding.ASCII.GetBytes($"\r\n--{Boundary}\r\n\r\n");
            var body = new MemoryStream();
            body.Write(delimiter, 0, delimiter.Length);
            for (var n = first; n < Math.Min(first + KeyFrameInterval, ArchiveFrames); n++)
            {
                var time = ArchiveFrom + n * ArchiveFrameMs;
                var sample = Sample(time == UndecodableFrameTime ? new byte[64] : DrawFrame(channelId, SubSize, n, time), SubSize, time, n % KeyFrameInterval == 0 ? KeyFrame : 0);
                body.Write(sample, 0, sample.Length);
                body.Write(delimiter, 0, delimiter.Length);
            }
            var head = $"HTTP/1.1 200 OK\r\nContent-Type: multipart/mixed; boundary={Boundary}\r\nContent-Length: {body.Length}\r\n\r\n";
            WriteRaw(stream, Encoding.ASCII.GetBytes(head).Concat(body.ToArray()).ToArray());
            return true;
        }
    }
}
