using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// A channel of a resource update, with the requests that go to the server that serves it.
    /// </summary>
    internal class ChannelImpl : IChannelEx
    {
        public int Id { get; set; }
        public Guid Owner { get; set; }
        public string Guid { get; set; }
        public string Title { get; set; }
        public int Server { get; set; }
        public PtzCapabilities PtzCapabilities { get; set; }
        public IEnumerable<PtzPreset> PtzPresets { get; set; } = new PtzPreset[0];
        public IEnumerable<PtzTour> PtzTours { get; set; } = new PtzTour[0];
        public IEnumerable<int> ArchiveServers { get; set; } = new int[0];
        public IEnumerable<ArchiveServerStream> ArchiveServerStreams { get; set; } = new ArchiveServerStream[0];
        public ChannelStatus Status { get; set; }

        /// <summary>
        /// Set by the monitor that received the channel.
        /// </summary>
        [JsonIgnore]
        internal ServerImpl ServerImpl { get; set; }
        [JsonIgnore]
        internal Func<int, ServerImpl> FindServer { get; set; }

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
                foreach (Streams stream in Enum.GetValues(typeof(Streams)))
                {
                    archives[stream] = ArchiveServerStreams
                        .Where(a => (a.Streams & (int)stream) != 0 && FindServer?.Invoke(a.Id) != null)
                        .Select(a => new Archive(FindServer(a.Id), this)).ToList();
                }
                return archives;
            }
        }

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

        public Task ActivatePTZPresetAsync(PtzPreset ptzPreset) => throw new NotImplementedException();
        public Task ActivatePTZTourAsync(PtzTour ptzTour) => throw new NotImplementedException();
        public Task DeactivatePTZTourAsync() => throw new NotImplementedException();
        public Task PanTiltAsync(float panSpeed, float tiltSpeed) => throw new NotImplementedException();
        public Task ZoomAsync(float speed) => throw new NotImplementedException();
        public Task FocusAsync(float speed) => throw new NotImplementedException();
        public Task AutoFocusAsync() => throw new NotImplementedException();
        public Task IrisAsync(float speed) => throw new NotImplementedException();
        public Task AutoIrisAsync() => throw new NotImplementedException();

        public Task<string> CreateExportSessionAsync(int streamType, long from, long to, int videoContainerType, int audioStreamType, int resolutionType, int videoFormat,
            string textFormat, string font, int fontSize, uint backgroundColor, uint foregroundColor, uint shadowColor,
            int strikeout, int bold, int italic, int underline, int format, int position, int dataSource) => throw new NotImplementedException();
        public Task<ExportStatus> GetExportStatusAsync(string sessionId) => throw new NotImplementedException();
        public Task DestroyExportSessionAsync(string sessionId) => throw new NotImplementedException();
        public Task<DownloadResult> DownloadExportAsync(string sessionId, string fileName, IProgress<float> progress) => throw new NotImplementedException();
        public Task CreateBookmarkAsync(string title, string severity, long time) => throw new NotImplementedException();
        public Task<IEnumerable<Bookmark>> GetBookmarksAsync(long from, long to, string order, int countLimit) => throw new NotImplementedException();
    }
}
