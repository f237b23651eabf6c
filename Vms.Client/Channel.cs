/*
 * Wraps one camera channel of a server for the client. It keeps the channel's descriptor data, PTZ
 * capabilities, presets and tours, and a connection location whose port is forced to the client's
 * port. Control and query calls go through GetWrapperChannel, which finds the wrapper channel in
 * the owner's monitor for this channel's server. Video sources created here register as
 * subscribers. Live or archive streams are started on the dispatcher, each start stops both
 * streams first, and every decoded sample goes out to all subscribers. Archive boundaries are
 * cached per stream type and pushed to subscribers whenever they are refreshed, and both streams
 * stop when the last subscriber leaves or Terminate runs.
 */
using HttpApiNetWrapper.EmbeddedHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Vms.Common;
using BoundaryMap = System.Collections.Generic.IDictionary<HttpApiNetWrapper.Archive, HttpApiNetWrapper.Boundary>;
using WrapperStreams = HttpApiNetWrapper.HttpApiObjects.Streams;
using WrapperPtzCapabilities = HttpApiNetWrapper.HttpApiObjects.PtzCapabilities;
using System.Threading;
using HttpApiNetMedia;
using System;
using HttpApiNetWrapper;
using HttpApiNetWrapper.HttpApiObjects;

namespace Vms.Client
{
    internal class Channel : IChannel
    {
        #region Public properties
        /// <summary>
        /// Метод, используемый для получения ID канала.
        /// </summary>
        public int Id
        {
            // Like every property accessor in this class, the getter calls the owner's ThreadCheck
            // before touching the field.
            get
            {
                _owner.ThreadCheck();
                return _id;
            }
            internal set
            {
                _owner.ThreadCheck();
                _id = value;
            }
        }

        /// <summary>
        /// Метод, используемый для получения ID сервера, к которому относится данный канал.
        /// </summary>
        public int ServerId
        {
            get
            {
                _owner.ThreadCheck();
                return _serverId;
            }
            internal set
            {
                _owner.ThreadCheck();
                _serverId = value;
            }
        }

        public System.Guid Uid
        {
            get
            {
                _owner.ThreadCheck();
                return _uid;
            }
            internal set
            {
                _owner.ThreadCheck();
                _uid = value;
            }
        }

        /// <summary>
        /// Метод, используемый для получения названия канала.
        /// </summary>
        public string Title
        {
            get
            {
                _owner.ThreadCheck();
                return _title;
            }
            internal set
            {
                _owner.ThreadCheck();
                _title = value;
            }
        }

        /// <summary>
        /// Метод, используемый для получения URI. Задавать нужно только ip:port, без https и авторизации.
        /// Порт всегда заменяется портом клиента.
        /// Пример: input.Location = "127.0.0.1:80"
        /// </summary>
        public string Location
        {
            get
            {
                _owner.ThreadCheck();
                return _location.Location;
            }
            // Parses the new address with the current https choice and keeps the current user and
            // password. It then forces the port to the owner's port on whichever field the owner
            // uses; with an HTTPS owner on port 8443, a parsed https port becomes 8443 and the
            // plain port stays as parsed.
            internal set
            {
                _owner.ThreadCheck();
                var loc = HttpApiLocation.Parse(value, _location.UseHttps);
                loc.User = _location.User;
                loc.Password = _location.Password;

                var ClientPort = (ushort)_owner.Port;
                if (_owner.IsHttps && loc.HttpsPort != ClientPort)
                    loc.HttpsPort = ClientPort;
                else if (!_owner.IsHttps && loc.Port != ClientPort)
                    loc.Port = ClientPort;
                _location = loc;
            }
        }

        /// <summary>
        /// Returns a read-only view over the live list, so presets refilled by ApplyDescriptor also
        /// show through views handed out earlier.
        /// </summary>
        public IList<IPtzPreset> PtzPresets
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzPresets.AsReadOnly();
            }
        }

        public IList<IPtzTour> PtzTours
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzTours.AsReadOnly();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The new source joins the subscriber list, so it receives boundary updates and decoded
        /// samples until DetachVideoSource removes it or Terminate clears the list.
        /// </summary>
        public IVideoSource CreateVideoSource()
        {
            _owner.ThreadCheck();
            var videoSource = new VideoSource(this, _dispatcher);
            _subscribers.Add(videoSource);
            return videoSource;
        }

        /// <summary>
        /// Unlike a video source, an export is not added to the subscriber list.
        /// </summary>
        public IExport CreateExport()
        {
            _owner.ThreadCheck();
            return new Export(this, _dispatcher);

        }


        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера PAN/TILT (вращение/наклон).
        /// </summary>
        public bool CanPanTilt
        {
            get
            {
                _owner.ThreadCheck();
                // Each Can* property tests one flag of the capability set, which is taken from the
                // descriptor in the constructor or in ApplyDescriptor.
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.PanTilt);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера ZOOM (изменение фокусного расстояния).
        /// </summary>

        public bool CanZoom
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.Zoom);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера FOCUS (фокус).
        /// </summary>
        public bool CanFocus
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.Focus);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера AUTO FOCUS (авто-фокус).
        /// </summary>
        public bool CanAutoFocus
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.AutoFocus);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера IRIS (изменение диаметра диафрагмы).
        /// </summary>
        public bool CanIris
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.Iris);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера AUTO IRIS (автоматический IRIS).
        /// </summary>
        public bool CanAutoIris
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.AutoIris);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера операцию перезаписи поста предустановки.
        /// </summary>
        public bool CanOverwritePreset
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.PresetOverWrite);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера создание пост предустановки.
        /// </summary>
        public bool CanAddPreset
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.PresetAdd);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера удаление пост предустановки.
        /// </summary>
        public bool CanRemovePreset
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.PresetRemove);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера чтение пост предустановки.
        /// </summary>
        public bool CanActivatePreset
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.PresetActivate);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера создание, удаление и переименование обзоров.
        /// </summary>
        public bool CanManagePTZTours
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.ManageTours);
            }
        }

        /// <summary>
        /// Метод, используемый для определения, поддерживает ли камера просмотр и остановку обзора.
        /// </summary>
        public bool CanControlPTZTours
        {
            get
            {
                _owner.ThreadCheck();
                return _ptzCapabilities.HasFlag(WrapperPtzCapabilities.ControlTours);
            }
        }

        /// <summary>
        /// Метод, используемый для выполнения вращения по горизонтали (изменения угла сферических координат). 
        /// </summary>
        /// <param name="panSpeed">Скорость вращения, может быть отрицательной для вращения в обратном направлении.</param>
        /// <returns></returns>
        public async Task PanAsync(float panSpeed)
        {
            // Pan and tilt both go through RotateAsync, with the speed for the other axis set to
            // zero.
            await RotateAsync(panSpeed, 0);
        }

        /// <summary>
        /// Метод, используемый для выполнения вращения по вертикали (изменения долготы сферических координат). 
        /// </summary>
        /// <param name="tiltSpeed">Скорость вертикального вращения, может быть отрицательной для вращения в обратном направлении.</param>
        /// <returns></returns>
        public async Task TiltAsync(float tiltSpeed)
        {
            await RotateAsync(0, tiltSpeed);
        }

        /// <summary>
        /// Метод, используемый для выполнения вращения по горизонтали и вертикали. 
        /// </summary>
        /// <param name="panSpeed">Скорость горизонтального вращения, может быть отрицательной для вращения в обратном направлении.</param>
        /// <param name="tiltSpeed">Скорость вертикального вращения, может быть отрицательной для вращения в обратном направлении.</param>
        /// <returns></returns>
        public async Task RotateAsync(float panSpeed, float tiltSpeed)
        {
            // Like the other PTZ calls, this resolves the wrapper channel first, which also runs
            // the owner's ThreadCheck; the Can* flags are not checked before the command is sent.
            await GetWrapperChannel().PanTiltAsync(panSpeed, tiltSpeed);
        }

        /// <summary>
        /// Метод, используемый для выполнения зума.
        /// </summary>
        /// <param name="speed">Скорость зума, может быть отрицательной для отдаления.</param>
        /// <returns></returns>
        public async Task ZoomAsync(float speed)
        {
            await GetWrapperChannel().ZoomAsync(speed);
        }

        /// <summary>
        /// Метод, используемый для выполнения фокуса.
        /// </summary>
        /// <param name="speed">Скорость фокуса, может быть отрицательной для сдвига фокуса в дальность.</param>
        /// <returns></returns>
        public async Task FocusAsync(float speed)
        {
            await GetWrapperChannel().FocusAsync(speed);
        }

        /// <summary>
        /// Метод, используемый для выполнения автофокуса.
        /// </summary>
        /// <returns></returns>
        public async Task AutoFocusAsync()
        {
            await GetWrapperChannel().AutoFocusAsync();
        }
        /// <summary>
        /// Метод, используемый для выполнения диафрагмы.
        /// </summary>
        /// <param name="speed">Скорость диафрагмы, может быть отрицательной для сдвига диафрагмы в обратную сторону.</param>
        /// <returns></returns>
        public async Task IrisAsync(float speed)
        {
            await GetWrapperChannel().IrisAsync(speed);
        }

        /// <summary>
        /// Метод, используемый для выполнения автоматической диафрагмы.
        /// </summary>
        /// <returns></returns>
        public async Task AutoIrisAsync()
        {
            await GetWrapperChannel().AutoIrisAsync();
        }

        /// <summary>
        ///  Метод, используемый для получения размера архива (в миллисекундах) для каждого интервала записи.
        /// </summary>
        /// <param name="archiveStreamType">Демонстрируемый тип (ArchiveStreamType.Main или ArchiveStreamType.Substream).</param>
        /// <returns></returns>
        public async Task<IReadOnlyCollection<Range>> GetArchiveBoundariesAsync(ArchiveStreamType archiveStreamType)
        {
            // Substream selects the substream archives; every other value, Main included, reads
            // the primary archives.
            WrapperStreams archiveType;
            if (archiveStreamType == ArchiveStreamType.Substream)
            {
                archiveType = WrapperStreams.Substream;
            }
            else //kArchiveCommon и kArchiveVMDAlarm
            {
                archiveType = WrapperStreams.Primary;
            }

            List<Range> ranges = new List<Range>();
            BoundaryMap archiveBoundaries = new Dictionary<Archive, Boundary>();


            // When no wrapper channel is found, an empty list is returned and the cache and
            // subscribers are left untouched.
            IChannelEx wrapperChannel = GetWrapperChannel();
            if (wrapperChannel == null)
            {
                return ranges;
            }

            // Archives are queried one after another, and an archive whose boundary comes back
            // null is left out of both the cache and the result.
            foreach (var archive in wrapperChannel.Archives[archiveType])
            {
                var boundary = await archive.GetBoundariesAsync();
                if (boundary != null)
                {
                    archiveBoundaries[archive] = boundary;
                }
            }
            // Replaces the cached map for this stream type; StartStoredStream reads the primary
            // entry of this cache to pick an archive.
            _archiveBoundaries[archiveType] = archiveBoundaries;

            foreach (var sub in _subscribers)
            {
                // Each subscriber gets its own copy of the boundary list.
                sub.UpdateBoundaries(archiveType, new List<Boundary>(archiveBoundaries.Values));
            }

            foreach (var boundary in archiveBoundaries)
            {
                // Boundaries are millisecond offsets from UnixTime.Epoch, so From = 60000 becomes
                // the epoch plus one minute.
                ranges.Add(new Range
                {
                    From = UnixTime.Epoch.AddMilliseconds(boundary.Value.From),
                    To = UnixTime.Epoch.AddMilliseconds(boundary.Value.To)
                });
            }
            // Dictionary enumeration order is not defined, so the ranges are sorted by start time
            // before they are returned.
            ranges.Sort((one, another) => one.From.CompareTo(another.From));
            return ranges;

        }

        public override string ToString()
        {
            // Formats as the title, the id in parentheses, then the location, for example "Gate
            // (5) @ " followed by the location string.
            return string.Format("{0} ({1}) @ {2}", Title, Id, Location);
        }

        #endregion
        #region Internal

        private int _id;
        private int _serverId;
        private System.Guid _uid;
        private string _title;
        /// <summary>
        /// The preset and tour lists are created in the constructor and then only cleared and
        /// refilled by ApplyDescriptor, never replaced, so read-only views taken earlier stay
        /// valid.
        /// </summary>
        private List<IPtzPreset> _ptzPresets = null;
        private List<IPtzTour> _ptzTours = null;
        /// <summary>
        /// Flag set tested by the Can* properties.
        /// </summary>
        private WrapperPtzCapabilities _ptzCapabilities;
        /// <summary>
        /// Holds the address, credentials and https choice; it is assigned only in the constructor
        /// and in the Location setter, and both force the port to the owner's port.
        /// </summary>
        private HttpApiLocation _location;

        private readonly VmsClient _owner;
        /// <summary>
        /// GetWrapperChannel uses this descriptor to find the matching wrapper channel on the
        /// server's monitor.
        /// </summary>
        internal ChannelDescriptor _channelDescriptor;
        private readonly CallbackDispatcher _dispatcher;

        /// <summary>
        /// Флаг, указывающий, что канал завершил работу.
        /// </summary>
        private bool _terminated;

        /// <summary>
        /// Флаг, указывающий, используется ли основной поток.
        /// </summary>
        private bool _isMain = true;

        /// <summary>
        /// Переменная, используемая для записи callback пользователя.
        /// </summary>
        private readonly List<VideoSource> _subscribers = new List<VideoSource>();
        /// <summary>
        /// The start paths stop both streams before creating theirs, so at most one of the live and
        /// stored streams runs at a time.
        /// </summary>
        private LiveStream _liveStream = null;
        private StoredStream _storedStreamMain = null;
        /// <summary>
        /// For each stream type, holds the last boundary map fetched, keyed by archive.
        /// </summary>
        private IDictionary<WrapperStreams, BoundaryMap> _archiveBoundaries = new Dictionary<WrapperStreams, BoundaryMap>();

        /// <summary>
        /// Copies the descriptor's identity, title and capabilities, and wraps each preset and tour
        /// with a back reference to this channel. It then builds the location from the owner's
        /// credentials and https setting, with the port forced to the owner's port.
        /// </summary>
        internal Channel(VmsClient owner, CallbackDispatcher disp, ChannelDescriptor channelDescriptor)
        {
            _owner = owner;
            _channelDescriptor = channelDescriptor;
            _dispatcher = disp;


            _id = channelDescriptor.Id;
            _serverId = channelDescriptor.Server;
            _uid = channelDescriptor.Uid;
            _title = channelDescriptor.Title;
            _ptzCapabilities = channelDescriptor.PtzCapabilites;

            // instantiate presets
            _ptzPresets = new List<IPtzPreset>();
            foreach (var preset in channelDescriptor.PtzPresets)
            {
                _ptzPresets.Add(new PtzPreset(this, preset));
            }
            _ptzTours = new List<IPtzTour>();
            foreach (var tour in channelDescriptor.PtzTours)
            {
                _ptzTours.Add(new PtzTour(this, tour));
            }

            // configure 'location'
            var loc = HttpApiLocation.Parse(channelDescriptor.Location, _owner.IsHttps);
            // Credentials come from the owner here, while the Location setter later reuses the
            // ones already held in _location.
            loc.User = _owner.User;
            loc.Password = _owner.Password;

            var ClientPort = (ushort)_owner.Port;
            if (_owner.IsHttps && loc.HttpsPort != ClientPort)
                loc.HttpsPort = ClientPort;
            else if (!_owner.IsHttps && loc.Port != ClientPort)
                loc.Port = ClientPort;
            _location = loc;
        }

        /// <summary>
        /// Runs only once, and later calls return at once. Clearing the subscribers first makes
        /// StopIfNoSubscribers stop both streams.
        /// </summary>
        internal void Terminate()
        {
            if (_terminated)
            {
                return;
            }
            _terminated = true;
            _subscribers.Clear();
            StopIfNoSubscribers();
        }

        internal void ThreadCheck()
        {
            _owner.ThreadCheck();
        }

        /// <summary>
        /// Returns false for a source that is not attached; removing the last attached source stops
        /// any live or stored stream.
        /// </summary>
        internal bool DetachVideoSource(VideoSource vs)
        {
            _owner.ThreadCheck();
            if (!_subscribers.Contains(vs))
            {
                return false;
            }
            _subscribers.Remove(vs);
            StopIfNoSubscribers();
            return true;
        }
        /// <summary>
        /// Метод, используемый для остановки live, stream и stored, stream при отсутствии подписчиков.
        /// </summary>
        private void StopIfNoSubscribers()
        {
            if (_subscribers.Count < 1)
            {
                StopLiveStream();
                StopStoredStream();
            }
        }

        /// <summary>
        /// Returns whether a live stream was running; the field is cleared so that a later restart
        /// creates a new stream.
        /// </summary>
        internal bool StopLiveStream()
        {
            if (_liveStream == null)
                return false;
            _liveStream.Stop();
            _liveStream = null;
            return true;
        }
        // message channel thread
        internal void RestartLiveStream(bool isMain)
        {
            // The stop and restart run later on the dispatcher, so the caller returns before the
            // new stream exists, and _location is read only when the callback runs.
            _dispatcher.Dispatch((unused) =>
            {
                // Both streams stop first, so switching from archive playback back to live also
                // ends the stored stream.
                StopLiveStream();
                StopStoredStream();
                if (_liveStream == null)
                {
                    // _isMain keeps the last stream choice so that ApplyDescriptor can restart
                    // with the same one.
                    _isMain = isMain;
                    _liveStream = new LiveStream(_location, Id, _isMain);
                    // OnConvertedVideoSample passes every decoded sample on to the subscribers.
                    _liveStream.VideoSampleConverted += OnConvertedVideoSample;
                    _liveStream.Start(HttpApiNetMedia.DecodeOptions.Default);
                }
            }, null);
        }

        /// <summary>
        /// Picks the primary archive that holds time. If none holds it, picks the nearest archive
        /// in the playback direction, then starts playback from that archive's server on the
        /// dispatcher.
        /// </summary>
        internal void StartStoredStream(bool isMain, Int64 time, double speed)
        {
            // Blocks the calling thread while each archive is queried, before anything is
            // dispatched.
            UpdateArchiveBoundaries(WrapperStreams.Primary);
            // Tracks the smallest distance found so far; it starts at Int64.MaxValue so that any
            // smaller distance replaces it.
            Int64 archiveDists = Int64.MaxValue;
            Archive archMin = null;

            // message channel thread
            SendOrPostCallback startStream = (ip) =>
            {
                StopLiveStream();
                StopStoredStream();
                if (_storedStreamMain == null)
                {
                    _isMain = isMain;
                    // The chosen archive's server IP becomes a new location that uses the
                    // channel's https choice and credentials, with the port forced to the owner's
                    // port in the same way as the channel location.
                    HttpApiLocation ThisLocation = HttpApiLocation.Parse((String)ip, _location.UseHttps);
                    ThisLocation.User = _location.User;
                    ThisLocation.Password = _location.Password;

                    var ClientPort = (ushort)_owner.Port;
                    if (_owner.IsHttps && ThisLocation.HttpsPort != ClientPort)
                        ThisLocation.HttpsPort = ClientPort;
                    else if (!_owner.IsHttps && ThisLocation.Port != ClientPort)
                        ThisLocation.Port = ClientPort;

                    _storedStreamMain = new StoredStream(ThisLocation, Id, _isMain);
                    _storedStreamMain.VideoSampleConverted += OnConvertedVideoSample;
                    // Playback starts at time, in the same millisecond units that the boundaries
                    // are compared in, and runs at the given speed.
                    _storedStreamMain.Start(time, speed, HttpApiNetMedia.DecodeOptions.Default);
                }
            };
            // The primary key is present because UpdateArchiveBoundaries has just stored that map.
            foreach (var pair in _archiveBoundaries[WrapperStreams.Primary])
            {
                var archive = pair.Key;
                var boundary = pair.Value;

                // An archive that contains time wins at once, and the method returns after
                // dispatching.
                if (boundary.IsInRange(time))
                {
                    // The archive's server IP is handed to the callback as its state argument.
                    _dispatcher.Dispatch(startStream, archive.Server.Ip);
                    return;
                }
                else
                {
                    // Forward playback (speed 0 or more) measures to the archive's start and
                    // reverse playback to its end. With time 5000, A = [6000, 9000] and B = [1000,
                    // 4000], speed 1 gives 1000 for A and 4000 for B and picks A; speed -1 gives
                    // 4000 and 1000 and picks B.
                    Int64 archive_dist = speed < 0 ? Math.Abs(boundary.To - time) : Math.Abs(boundary.From - time);
                    // The strict comparison keeps the earlier archive when two distances tie.
                    if (archiveDists > archive_dist)
                    {
                        archiveDists = archive_dist;
                        archMin = archive;
                    }
                }
            }
            // With no archives at all, nothing is dispatched and any existing stream keeps
            // running.
            if (archMin != null)
            {
                _dispatcher.Dispatch(startStream, archMin.Server.Ip);
            }
        }

        // message channel thread
        internal void NextStoredFrame()
        {
            // Expects a stored stream to be running.
            _storedStreamMain.Next();
        }

        // message channel thread
        internal void PreviousStoredFrame()
        {
            _storedStreamMain.Previous();
        }

        /// <summary>
        /// Returns whether a stored stream was running; Pause and Resume below act only on a
        /// running stream and return false otherwise.
        /// </summary>
        internal bool StopStoredStream()
        {
            if (_storedStreamMain == null)
                return false;
            _storedStreamMain.Stop();
            _storedStreamMain = null;
            return true;
        }

        internal bool PauseStoredStream()
        {
            if (_storedStreamMain == null)
                return false;
            _storedStreamMain.Pause();
            return true;
        }

        internal bool ResumeStoredStream()
        {
            if (_storedStreamMain == null)
                return false;
            _storedStreamMain.Resume();
            return true;
        }

        /// <summary>
        /// Fills the cache for one stream type and notifies subscribers in the same way as
        /// GetArchiveBoundariesAsync, but returns no ranges.
        /// </summary>
        internal void UpdateArchiveBoundaries(WrapperStreams stream)
        {
            BoundaryMap archiveBoundaries = new Dictionary<Archive, Boundary>();
            foreach (var archive in GetWrapperChannel().Archives[stream])
            {
                // Blocks the calling thread until each boundary arrives; like
                // GetArchiveBoundariesAsync, a null result is left out.
                var boundary =
                    Task.Run(async () =>
                    {
                        return await archive.GetBoundariesAsync();
                    }).Result;
                if (boundary != null)
                    archiveBoundaries[archive] = boundary;
            }
            _archiveBoundaries[stream] = archiveBoundaries;
            foreach (var sub in _subscribers)
            {
                sub.UpdateBoundaries(stream, new List<Boundary>(archiveBoundaries.Values));
            }

        }

        /// <summary>
        /// Each subscriber gets fresh event args that are marked expired as soon as PushSample
        /// returns. CopyTo therefore works only during that call, and a subscriber must copy the
        /// frame before returning.
        /// </summary>
        private Task OnConvertedVideoSample(Object sender, VideoSampleConvertedEventArgs e)
        {
            foreach (var sub in _subscribers)
            {
                MediaDataEventArgs args = new MediaDataEventArgs(e);
                sub.PushSample(args);
                args.Expired = true;
            }
            // Returns a shared task that has already completed.
            return CompletedTask;
        }

        public void ApplyDescriptor(ChannelDescriptor channelDescriptor)
        {
            // Location is set first through its setter, which keeps the current credentials and
            // forces the port. Title, capabilities, presets and tours are then rebuilt from the
            // new descriptor.
            Location = channelDescriptor.Location;
            _channelDescriptor = channelDescriptor;
            _title = channelDescriptor.Title;
            _ptzCapabilities = channelDescriptor.PtzCapabilites;
            // The lists are cleared and refilled in place, so read-only views handed out earlier
            // see the new presets and tours.
            _ptzPresets.Clear();
            foreach (var preset in _channelDescriptor.PtzPresets)
            {
                _ptzPresets.Add(new PtzPreset(this, preset));
            }
            _ptzTours.Clear();
            foreach (var tour in _channelDescriptor.PtzTours)
            {
                _ptzTours.Add(new PtzTour(this, tour));
            }
            if (ServerId != channelDescriptor.Server)
            {
                // Only a running live stream follows the channel; archive playback stays as it is.
                if (_liveStream != null)
                    RestartLiveStream(_isMain);
                // ServerId changes only after the restart is queued; GetWrapperChannel uses it to
                // pick the server's monitor.
                ServerId = channelDescriptor.Server;
            }

        }

        public async Task ActivatePreset(PtzPreset ptzPreset)
        {
            // Forwards the wrapper preset held by the PtzPreset to the server's channel.
            await GetWrapperChannel().ActivatePTZPresetAsync(ptzPreset.WrapperPtzPreset);
        }

        public async Task ActivateTour(PtzTour ptzTour)
        {
            await GetWrapperChannel().ActivatePTZTourAsync(ptzTour.WrapperPtzTour);
        }

        public async Task DeactivatePTZTourAsync()
        {
            await GetWrapperChannel().DeactivatePTZTourAsync();
        }

        /// <summary>
        /// Builds one export request from the description and returns the string that the wrapper
        /// gives back for the new session.
        /// </summary>
        public async Task<string> CreateExportSessionAsync(ExportDescription exportDescription)
        {
            // Any ArchiveStreamType not listed leaves streamType at its default value.
            StreamType streamType = default(StreamType);
            switch (exportDescription.ArchiveStreamType)
            {
                case ArchiveStreamType.Main:
                    streamType = StreamType.MainStream;
                    break;
                case ArchiveStreamType.Substream:
                    streamType = StreamType.SubStream;
                    break;
                case ArchiveStreamType.Edge:
                    streamType = StreamType.Edge;
                    break;
            }
            // Times are converted to UTC first, then to whole milliseconds since UnixTime.Epoch;
            // the cast drops fractions, so 1500.7 ms becomes 1500.
            long ThisTimeFrom = (long)(exportDescription.From.ToUniversalTime() - UnixTime.Epoch).TotalMilliseconds;
            long ThisTimeTo = (long)(exportDescription.To.ToUniversalTime() - UnixTime.Epoch).TotalMilliseconds;


            // Enums are passed as their integer values, and the four subtitle style flags are
            // passed as 1 or 0.
            return await GetWrapperChannel().CreateExportSessionAsync((int)streamType, ThisTimeFrom, ThisTimeTo, (int)exportDescription.VideoContainerType, (int)exportDescription.AudioStreamType, (int)exportDescription.ResolutionType, (int)exportDescription.VideoFormat, exportDescription.SubtitlesDescription.TextFormat,
                       exportDescription.SubtitlesDescription.Font, exportDescription.SubtitlesDescription.FontSize, exportDescription.SubtitlesDescription.BackgroundColor,
                       exportDescription.SubtitlesDescription.ForegroundColor, exportDescription.SubtitlesDescription.ShadowColor, exportDescription.SubtitlesDescription.isStrikeout ? 1 : 0,
                       exportDescription.SubtitlesDescription.isBold ? 1 : 0, exportDescription.SubtitlesDescription.isItalic ? 1 : 0, exportDescription.SubtitlesDescription.isUnderline ? 1 : 0,
                       (int)exportDescription.SubtitlesDescription.Format, (int)exportDescription.SubtitlesDescription.Position, (int)exportDescription.SubtitlesDescription.DataSource);
        }

        public async Task CreateBookmarkAsync(string title, BookmarkSeverity severity, DateTime dateTime)
        {
            string severityNative;
            // Info through High map to their own lowercase names; any other value, Critical
            // included, is sent as "critical".
            switch (severity)
            {
                case BookmarkSeverity.Info:
                    severityNative = "info";
                    break;
                case BookmarkSeverity.Low:
                    severityNative = "low";
                    break;
                case BookmarkSeverity.Normal:
                    severityNative = "normal";
                    break;
                case BookmarkSeverity.High:
                    severityNative = "high";
                    break;
                default:
                    severityNative = "critical";
                    break;
            }
            // The bookmark is a single point in time, sent as UTC milliseconds since
            // UnixTime.Epoch.
            long timeFrom = (long)(dateTime.ToUniversalTime() - UnixTime.Epoch).TotalMilliseconds;

            await GetWrapperChannel().CreateBookmarkAsync(title, severityNative, timeFrom);
        }
        public async Task<IEnumerable<IBookmark>> GetBookmarksAsync(DateTime from, DateTime to, BookmarkOrder orderBy)
        {
            // Passes a limit of 0 to the full overload.
            return await GetBookmarksAsync(from, to, orderBy, 0);
        }
        public async Task<IEnumerable<IBookmark>> GetBookmarksAsync(DateTime from, DateTime to, BookmarkOrder orderBy, int limit)
        {
            string sortOrderNative;
            // Any order other than OlderFirst is sent as newer first.
            if (orderBy == BookmarkOrder.OlderFirst)
            {
                sortOrderNative = "olderFirst";
            }
            else
            {
                sortOrderNative = "newerFirst";
            }
            // This is the largest millisecond offset from UnixTime.Epoch that still fits a
            // DateTime. Later bookmark times are clamped to DateTime.MaxValue, since
            // AddMilliseconds would throw for them.
            double maxMilliseconds = DateTime.MaxValue.Subtract(UnixTime.Epoch).TotalMilliseconds;
            List<Bookmark> result = new List<Bookmark>();

            IEnumerable<HttpApiNetWrapper.HttpApiObjects.Bookmark> bookmarks = await GetWrapperChannel().GetBookmarksAsync((long)(from.ToUniversalTime() - UnixTime.Epoch).TotalMilliseconds, (long)(to.ToUniversalTime() - UnixTime.Epoch).TotalMilliseconds, sortOrderNative, limit);
            // A null reply gives an empty result.
            if (bookmarks != null)
            {
                foreach (var bookmark in bookmarks)
                {
                    BookmarkSeverity severityNative;
                    // Unknown severity strings become Critical, which matches the catch-all used
                    // by CreateBookmarkAsync.
                    switch (bookmark.Severity)
                    {
                        case "info":
                            severityNative = BookmarkSeverity.Info;
                            break;
                        case "low":
                            severityNative = BookmarkSeverity.Low;
                            break;
                        case "normal":
                            severityNative = BookmarkSeverity.Normal;
                            break;
                        case "high":
                            severityNative = BookmarkSeverity.High;
                            break;
                        default:
                            severityNative = BookmarkSeverity.Critical;
                            break;
                    }
                    // Only bookmarks whose object id equals this channel's Id are kept.
                    if (bookmark.ObjectId == Id)
                    {
                        // Bookmark properties are filled through their internal setters, with
                        // Channel pointing back to this instance.
                        result.Add(new Bookmark
                        {
                            Id = bookmark.Id,
                            Channel = this,
                            Title = bookmark.Title,
                            From = bookmark.From > maxMilliseconds ? DateTime.MaxValue : UnixTime.Epoch.AddMilliseconds(bookmark.From),
                            To = bookmark.To > maxMilliseconds ? DateTime.MaxValue : UnixTime.Epoch.AddMilliseconds(bookmark.To),
                            Severity = severityNative
                        });
                    }

                }
            }

            return result;
        }
        internal async Task<ExportStatus> GetExportStatusAsync(String sessionId)
        {
            // Passing false skips the owner's ThreadCheck, unlike the other wrapper calls here.
            return await GetWrapperChannel(false).GetExportStatusAsync(sessionId);
        }

        internal async Task DestroyExportSessionAsync(String sessionId)
        {
            await GetWrapperChannel().DestroyExportSessionAsync(sessionId);
        }

        internal async Task<DownloadExportResult> DownloadExportAsync(String sessionId, String fileName, IProgress<float> progress)
        {
            var webClientResult = await GetWrapperChannel().DownloadExportAsync(sessionId, fileName, progress);
            // Success means the download was neither cancelled nor ended with an error.
            return new DownloadExportResult { IsSuccess = !webClientResult.isCancelled && (webClientResult.Error == null) };
        }

        /// <summary>
        /// Runs the owner's ThreadCheck unless told not to, looks up this channel's server monitor
        /// by _serverId, and asks it for the wrapper channel that matches the stored descriptor.
        /// </summary>
        private IChannelEx GetWrapperChannel(bool checkThread = true)
        {
            if (checkThread)
            {
                _owner.ThreadCheck();
            }
            return _owner._monitors[_serverId].FindChannelByDescriptor(_channelDescriptor);
        }
        /// <summary>
        /// A shared completed task, returned by the synchronous sample handler.
        /// </summary>
        private static Task CompletedTask = Task.FromResult<bool>(false);
        #endregion Private
    }//ClassEnd

}//NamespaceEnd
