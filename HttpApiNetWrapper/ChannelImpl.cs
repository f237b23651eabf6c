/*
 * Holds one channel as received in JSON and turns its methods into HTTP requests to the server
 * that serves it. The monitor that received the channel must set FindServer, which maps a server
 * id to its ServerImpl. ServerImpl, Location, Archives and every request look the server up
 * through it on each access, so nothing is cached. PTZ, export and bookmark calls all build a
 * relative path with the channel Id and go through SendAsync, which sends on that server's
 * HttpClient. An export goes create, then status, then download, then destroy, and the session id
 * from the first call is passed to the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using HttpApiNetWrapper.ApiObjects.Http;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// A channel of a resource update, with the requests that go to the server that serves it.
    /// </summary>
    internal class ChannelImpl : IChannelEx
    {
        /// <summary>
        /// Id goes into every request path, so it must be set before any call.
        /// </summary>
        public int Id { get; set; }
        public Guid Owner { get; set; }
        /// <summary>
        /// Guid is kept as text; GetDescriptor parses it, so a value that is not a GUID makes that
        /// call throw FormatException.
        /// </summary>
        public string Guid { get; set; }
        public string Title { get; set; }
        public int Server { get; set; }
        public PtzCapabilities PtzCapabilities { get; set; }
        /// <summary>
        /// These collections start as empty arrays, so an object that never had them set still
        /// enumerates without null checks.
        /// </summary>
        public IEnumerable<PtzPreset> PtzPresets { get; set; } = new PtzPreset[0];
        public IEnumerable<PtzTour> PtzTours { get; set; } = new PtzTour[0];
        public IEnumerable<int> ArchiveServers { get; set; } = new int[0];
        public IEnumerable<ArchiveServerStream> ArchiveServerStreams { get; set; } = new ArchiveServerStream[0];
        public ChannelStatus Status { get; set; }

        /// <summary>
        /// Set by the monitor that received the channel: its servers by id.
        /// </summary>
        [JsonIgnore]
        internal Func<int, ServerImpl> FindServer { get; set; }

        /// <summary>
        /// Null when FindServer is unset or knows no server with this id; SendAsync then fails with
        /// NullReferenceException, so FindServer must be set before any request.
        /// </summary>
        [JsonIgnore]
        internal ServerImpl ServerImpl => FindServer?.Invoke(Server);

        [JsonIgnore]
        public IServer ServerObject => ServerImpl;

        [JsonIgnore]
        public string Location => ServerImpl?.Ip;

        /// <summary>
        /// One archive per archive server and stream that it records.
        /// </summary>
        [JsonIgnore]
        public IDictionary<Streams, IEnumerable<Archive>> Archives
        {
            get
            {
                var archives = new Dictionary<Streams, IEnumerable<Archive>>();
                // A key is added for every value of Streams, even one that no archive server
                // records; such a key gets an empty list.
                foreach (Streams stream in Enum.GetValues(typeof(Streams)))
                {
                    // Each archive server stream's Streams field is a bit mask: for a stream value
                    // of 2, a mask of 3 matches (3 & 2 = 2) and a mask of 1 does not. Ids that
                    // FindServer does not know are dropped, and so are all of them when FindServer
                    // is unset.
                    archives[stream] = ArchiveServerStreams
                        .Where(a => (a.Streams & (int)stream) != 0)
                        .Select(a => FindServer?.Invoke(a.Id)).Where(server => server != null)
                        .Select(server => new Archive(server, this)).ToList();
                }
                return archives;
            }
        }

        /// <summary>
        /// Builds a fresh descriptor on each call; Location comes from the server found at that
        /// moment, so it is null when the server can't be found.
        /// </summary>
        public ChannelDescriptor GetDescriptor() => new ChannelDescriptor
        {
            Id = Id,
            Server = Server,
            Uid = System.Guid.Parse(Guid),
            Title = Title,
            Location = Location,
            PtzCapabilites = PtzCapabilities,
            PtzPresets = PtzPresets,
            PtzTours = PtzTours
        };

        /// <summary>
        /// Each PTZ call is a GET whose path names the action and carries its arguments in the
        /// query; the reply body is not read.
        /// </summary>
        public Task ActivatePTZPresetAsync(PtzPreset ptzPreset) => PtzAsync($"activatePreset?id={ptzPreset.Id}");
        public Task ActivatePTZTourAsync(PtzTour ptzTour) => PtzAsync($"activateTour?id={ptzTour.Id}");
        public Task DeactivatePTZTourAsync() => PtzAsync("deactivateTour");
        public Task PanTiltAsync(float panSpeed, float tiltSpeed) => PtzAsync($"panTilt?pan={Text(panSpeed)}&tilt={Text(tiltSpeed)}");
        public Task ZoomAsync(float speed) => PtzAsync($"zoom?speed={Text(speed)}");
        public Task FocusAsync(float speed) => PtzAsync($"focus?speed={Text(speed)}");
        public Task AutoFocusAsync() => PtzAsync("autoFocus");
        public Task IrisAsync(float speed) => PtzAsync($"iris?speed={Text(speed)}");
        public Task AutoIrisAsync() => PtzAsync("autoIris");

        /// <summary>
        /// Invariant culture keeps the decimal point as '.', so a speed of 0.5 is sent as 0.5 even
        /// when the current culture writes 0,5.
        /// </summary>
        private static string Text(float value) => value.ToString(CultureInfo.InvariantCulture);

        private async Task PtzAsync(string verbAndQuery)
        {
            // EnsureSuccessStatusCode turns any non-2xx reply into an HttpRequestException; the
            // using disposes the response either way.
            using (var response = await SendAsync(HttpMethod.Get, $"/ptz/{Id}/{verbAndQuery}"))
                response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// One request to the server that serves the channel; body, when given, goes as JSON.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string pathAndQuery, object body = null,
            HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
        {
            // The path is relative, so it resolves against the HttpClient's base address. The
            // request message is disposed once the response arrives; the caller owns the returned
            // response and must dispose it.
            using (var message = new HttpRequestMessage(method, pathAndQuery))
            {
                if (body != null)
                    message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                return await ServerImpl.HttpClient.SendAsync(message, completion);
            }
        }

        /// <summary>
        /// Returns the new session's id, or null when the server refuses it.
        /// </summary>
        public async Task<string> CreateExportSessionAsync(int streamType, long from, long to, int videoContainerType, int audioStreamType, int resolutionType, int videoFormat,
            string textFormat, string font, int fontSize, uint backgroundColor, uint foregroundColor, uint shadowColor,
            int strikeout, int bold, int italic, int underline, int format, int position, int dataSource)
        {
            // The anonymous object's property names, which are the parameter names, become the
            // JSON keys of the request body.
            var description = new
            {
                streamType, from, to, videoContainerType, audioStreamType, resolutionType, videoFormat, textFormat, font, fontSize,
                backgroundColor, foregroundColor, shadowColor, strikeout, bold, italic, underline, format, position, dataSource
            };
            // A non-success status returns null without reading the body; on success the body must
            // be an Export JSON object.
            using (var response = await SendAsync(HttpMethod.Post, $"/export/{Id}/create", description))
                return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<Export>(await response.Content.ReadAsStringAsync()).SessionId : null;
        }

        public async Task<ExportStatus> GetExportStatusAsync(string sessionId)
        {
            using (var response = await SendAsync(HttpMethod.Get, $"/export/{Id}/status?sessionId={sessionId}"))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<ExportStatus>(await response.Content.ReadAsStringAsync());
            }
        }

        public async Task DestroyExportSessionAsync(string sessionId)
        {
            // The response is disposed without checking its status, so an error reply does not
            // fail this call; it throws only if sending itself fails.
            using (await SendAsync(HttpMethod.Get, $"/export/{Id}/destroy?sessionId={sessionId}"))
            {
            }
        }

        /// <summary>
        /// Writes the exported file; progress goes from 0 to 100.
        /// </summary>
        public async Task<DownloadResult> DownloadExportAsync(string sessionId, string fileName, IProgress<float> progress)
        {
            try
            {
                // ResponseHeadersRead lets the body be streamed to the file in 64 KB pieces
                // instead of being buffered in memory first.
                using (var response = await SendAsync(HttpMethod.Get, $"/export/{Id}/download?sessionId={sessionId}", null, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                        return new DownloadResult { Error = new Exception(JsonConvert.DeserializeObject<ExportError>(await response.Content.ReadAsStringAsync())?.ReasonText) };
                    // Without a Content-Length header, total is 0 and every report is 0. With
                    // 200000 bytes, the first 65536-byte read reports 100 * 65536 / 200000 =
                    // 32.768.
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(fileName))
                    {
                        var buffer = new byte[65536];
                        long written = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            written += read;
                            progress?.Report(total > 0 ? 100f * written / total : 0);
                        }
                    }
                    return new DownloadResult();
                }
            }
            catch (Exception ex)
            {
                // Failures from sending, reading or writing come back as the result's Error
                // instead of being thrown; a result with no Error means the whole body was
                // written.
                return new DownloadResult { Error = ex };
            }
        }

        public async Task CreateBookmarkAsync(string title, string severity, long time)
        {
            // From and To are both the given time, so the bookmark marks a single instant.
            using (var response = await SendAsync(HttpMethod.Post, $"/bookmark/{Id}/add", new Bookmark { ObjectId = Id, Title = title, Severity = severity, From = (ulong)time, To = (ulong)time }))
                response.EnsureSuccessStatusCode();
        }

        public async Task<IEnumerable<Bookmark>> GetBookmarksAsync(long from, long to, string order, int countLimit)
        {
            // The arguments go into the query as given; the reply must be a JSON array of
            // bookmarks.
            using (var response = await SendAsync(HttpMethod.Get, $"/bookmark/{Id}/list?from={from}&to={to}&order={order}&limit={countLimit}"))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<List<Bookmark>>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
