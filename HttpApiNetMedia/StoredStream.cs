/*
 * Plays recorded video from an HTTP archive server, forward or backward, by running a reader loop
 * and a player loop around one shared sample queue. ReadTaskThreadImpl opens a server session,
 * requests batches of samples whenever the queue has room and stores them, reversing the order of
 * key-frame groups when playing backward. PlayTaskThreadImpl takes one group at a time, decodes it
 * and raises the converted frames, paced by their timestamps and the playback speed. The queue and
 * _speed are guarded by _sync, and two events pass control between the loops: one says the queue
 * has room, the other that it holds samples. Start stores the start time and speed before calling
 * the base Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper;
using HttpApiNetWrapper.EmbeddedHelpers;
using HttpApiNetWrapper.Functional;
using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetMedia
{
    public class StoredStream : Stream
    {
        /// <summary>
        /// Queue length at which the reader stops requesting: once a batch brings the queue to 32
        /// or more samples, _readingQueueFreed is reset, and the player sets it again when taking a
        /// group leaves fewer than 32. A single batch can push the count past 32, because the check
        /// runs only after the whole batch is stored.
        /// </summary>
        private const int SamplesReadingThreshold = 32;

        /// <summary>
        /// Session id returned by createSession and sent as the ApiSessionId header on every stream
        /// request. An empty value means no session was made, and both the reader and
        /// RemoveSessionAsync then stop early.
        /// </summary>
        private string _apiSessionId;

        /// <summary>
        /// Start sets this to the point the first startStream request asks for. After that it holds
        /// the time of the last shown frame, and the player only shows frames beyond it in the
        /// direction of play.
        /// </summary>
        private long _time;
        /// <summary>
        /// The sign gives the direction: positive requests continueStream, negative
        /// continueStreamBackwards. The size sets the pacing and, from 8 either way, makes the
        /// reader queue key frames only.
        /// </summary>
        private double _speed;
        /// <summary>
        /// False until a request answers OK, so the first request is startStream at _time and later
        /// ones use the continue addresses.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Codec and frame size of the video sample that last set up the decoder, written by the
        /// player under _sync.
        /// </summary>
        private uint _decoderInitialW;
        private uint _decoderInitialH;
        private SampleCodec _decoderInitialCodec;

        /// <summary>
        /// Signaled while the queue has room. It starts signaled so the reader sends its first
        /// request right away. The reader waits on it, and the player and DumpRawVideoSamples set
        /// it.
        /// </summary>
        private readonly ManualResetEvent _readingQueueFreed = new ManualResetEvent(true);

        /// <summary>
        /// Samples waiting to be decoded, shared by the reader and the player and touched only
        /// under _sync. Each sample's Bytes go back through BufferHelpersU.Return when it is
        /// dropped or after it has been played.
        /// </summary>
        private readonly LinkedList<RawVideoSample> _rawVideoSamples = new LinkedList<RawVideoSample>();

        /// <summary>
        /// Signaled while the queue holds samples. It starts unsignaled, so the player waits for
        /// the first batch.
        /// </summary>
        private readonly ManualResetEvent _readingQueueFilled = new ManualResetEvent(false);

        /// <summary>
        /// Decoding runs only when _decode or _scale is true; otherwise video samples are passed
        /// over and only Vca samples are handled.
        /// </summary>
        private bool _decode = true;
        private bool _scale = true;

        public StoredStream(HttpApiLocation configuration, int channelId, bool isMainStream = true) : base(configuration, channelId, isMainStream)
        {
        }

        /// <summary>
        /// Time and speed are written under _sync before the base Start, so the reader's first
        /// startStream request and the player's skip test see them.
        /// </summary>
        public void Start(long time, double speed, DecodeOptions decodeOptions)
        {
            lock (_sync)
            {
                _time = time;
                _speed = speed;
            }

            base.Start(decodeOptions);
        }

        /// <summary>
        /// Switching from backward to forward sets speed to 1 and drops the queued samples, because
        /// a backward queue holds key-frame groups in reversed order. Dropping also signals room,
        /// so the reader fetches again with continueStream now that speed is positive. A speed that
        /// is already positive is left unchanged.
        /// </summary>
        public override void Next()
        {
            lock (_sync)
            {
                if (_speed < 0)
                {
                    _speed = 1.0;
                    DumpRawVideoSamples();
                }
            }

            base.Next();
        }

        /// <summary>
        /// Mirrors Next: switching from forward to backward sets speed to -1 and drops the queued
        /// samples, so the reader refills with continueStreamBackwards. A speed that is already
        /// negative is kept.
        /// </summary>
        public override void Previous()
        {
            lock (_sync)
            {
                if (_speed > 0)
                {
                    _speed = -1.0;
                    DumpRawVideoSamples();
                }
            }
            base.Previous();
        }

        /// <summary>
        /// Reader loop: each pass sends one multipart request and stores one batch of samples,
        /// until the permanent cancel fires.
        /// </summary>
        protected override async Task ReadTaskThreadImpl()
        {
            _apiSessionId = await CreateSessionAsync();

            // An empty id means createSession failed; the loop does not start and no removal is
            // attempted.
            if (_apiSessionId.Length <= 0)
                return;

            _started = false;

            try
            {
                var client = Helpers.CreateHttpClientForServer(_locationConfig);

                // Index 0 is cancellation and index 1 is queue room; only index 1 leads to a
                // request.
                var waitHandles = new[] { _permanentCancel.Token.WaitHandle, _readingQueueFreed };
                while (!_permanentCancel.IsCancellationRequested)
                {
                    // A timeout only logs and waits again. Index 0 matches no case, and the while
                    // condition then ends the loop.
                    var index = WaitHandle.WaitAny(waitHandles, ReconnectDelayMs);
                    switch (index)
                    {
                        case WaitHandle.WaitTimeout:
                            DefaultLog.Warn($"{this} - Wait timeout");
                            break;
                        case 1:
                            {
                                // A new request is made on every pass, and its finally calls
                                // Terminate whatever the outcome.
                                var request = new MultipartRequest2(client, compliantMultipart: true, allocator: BufferHelpersU.Rent);
                                try
                                {
                                    Uri requestUri = null;
                                    if (_started)
                                    {
                                        // The direction is read under _sync because Next and
                                        // Previous can change _speed from other threads.
                                        lock (_sync)
                                            requestUri = _speed > 0 ? new Uri($"{_locationConfig.ActualLocation}/v2/archive/{_channelId}/continueStream") : new Uri($"{_locationConfig.ActualLocation}/v2/archive/{_channelId}/continueStreamBackwards");
                                    }
                                    else
                                        requestUri = new Uri($"{_locationConfig.ActualLocation}/v2/archive/{_channelId}/startStream?time={_time}");

                                    var rs = await request.Send(requestUri, _permanentCancel.Token, new Dictionary<string, string> { { "ApiSessionId", _apiSessionId } });
                                    if (rs == HttpStatusCode.OK)
                                    {
                                        // Once the server has answered OK, a failed read or any
                                        // later pass continues the stream instead of restarting it
                                        // at _time.
                                        _started = true;
                                        GetMessagesResult getMessagesResult = null;
                                        try
                                        {

                                            getMessagesResult = await request.GetAtLeastOneMessageAsync(_permanentCancel.Token);
                                            try
                                            {
                                                if (getMessagesResult != null)
                                                {
                                                    lock (_sync)
                                                    {
                                                        if (_speed > 0)
                                                        {
                                                            foreach (var mes in getMessagesResult.Messages)
                                                            {
                                                                if (_permanentCancel.IsCancellationRequested)
                                                                    break;
                                                                var rsi = RawVideoSample.FromBasicBufferWithCopy(mes);
                                                                // At forward speeds of 8 or more, only samples with
                                                                // the key-frame flag set are queued, so fast playback
                                                                // shows only those frames. Samples that cannot be
                                                                // built from a message come back as null and are
                                                                // skipped.
                                                                if (rsi != null && (_speed < 8
                                                                     || rsi.IsKeyFrame))
                                                                {
                                                                    _rawVideoSamples.AddLast(rsi);
                                                                    _readingQueueFilled.Set();
                                                                }
                                                            }

                                                            if (_rawVideoSamples.Count >= SamplesReadingThreshold)
                                                                _readingQueueFreed.Reset();
                                                        }
                                                        else
                                                        {
                                                            // Backward: each key frame is inserted right after
                                                            // the node that was last before this batch, or at
                                                            // the front if the queue was empty, and the samples
                                                            // after it follow it. Groups end up in reverse
                                                            // arrival order while each group keeps its own
                                                            // order. Example on an empty queue with K1 a K2 b:
                                                            // [K1], [K1,a], [K2,K1,a], [K2,b,K1,a].
                                                            var nonFullKeyframeNode = _rawVideoSamples.Last;
                                                            var lastAddedNode = _rawVideoSamples.Last;

                                                            // The count before the batch lets the filled event
                                                            // be set only when something was queued, since
                                                            // key-frame-only mode can drop every sample.
                                                            var count = _rawVideoSamples.Count;

                                                            foreach (var mes in getMessagesResult.Messages)
                                                            {
                                                                if (_permanentCancel.IsCancellationRequested)
                                                                    break;

                                                                var rsi = RawVideoSample.FromBasicBufferWithCopy(mes);
                                                                var keyframe = rsi.IsKeyFrame;
                                                                if (keyframe)
                                                                    lastAddedNode = nonFullKeyframeNode;

                                                                // At reverse speeds of 8 or more (speed at or below
                                                                // -8), only key frames are kept;
                                                                // lower speeds keep every sample.
                                                                if (_speed > -8 || keyframe)
                                                                {
                                                                    if (lastAddedNode == null)
                                                                        lastAddedNode = _rawVideoSamples.AddFirst(rsi);
                                                                    else
                                                                        lastAddedNode = _rawVideoSamples.AddAfter(lastAddedNode, rsi);
                                                                }
                                                            }

                                                            if (count != _rawVideoSamples.Count)
                                                                _readingQueueFilled.Set();

                                                            if (_rawVideoSamples.Count >= SamplesReadingThreshold)
                                                                _readingQueueFreed.Reset();
                                                        }
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                // The incoming message buffers go back to the pool
                                                // in every case; the queue keeps only the samples
                                                // made from them.
                                                if (getMessagesResult != null)
                                                    foreach (var mes in getMessagesResult.Messages)
                                                        BufferHelpersU.Return(mes);
                                            }

                                            // Leaves the switch after one batch. The request is
                                            // terminated, and the next pass sends a continue
                                            // request once the queue has room.
                                            break;
                                        }
                                        catch (Exception e)
                                        {
                                            // A failed read is logged and the loop goes on.
                                            // _started is already true, so the next request
                                            // continues the stream.
                                            DefaultLog.Debug(e.Message);
                                            continue;
                                        }
                                    }


                                    // The first X-VMS-Error value is reported, and the loop waits
                                    // again before retrying, as after any other error status.
                                    if (request.ResponseHeaders.Contains("X-VMS-Error"))
                                    {
                                        foreach (var error in request.ResponseHeaders.GetValues("X-VMS-Error"))
                                        {
                                            await OnStreamErrorOccured(new StreamErrorOccuredEventArgs(error));
                                            break;
                                        }
                                        _permanentCancel.Token.WaitHandle.WaitOne(ReconnectDelayMs);
                                        continue;
                                    }
                                    // Other error statuses wait the reconnect delay before the
                                    // next pass, so a failing server is not polled in a tight
                                    // loop.
                                    if (rs != HttpStatusCode.OK)
                                        _permanentCancel.Token.WaitHandle.WaitOne(ReconnectDelayMs);
                                }
                                finally
                                {
                                    request.Terminate();
                                }
                                break;
                            }
                    }
                }
            }
            finally
            {
                lock (_sync)
                {
                    // On exit, queued samples give back their buffers under _sync, so nothing
                    // stays rented once the reader ends.
                    DumpRawVideoSamples();
                }
                // Also after a failed request, so the server does not keep the session.
                await RemoveSessionAsync();
            }
        }

        /// <summary>
        /// Drops every queued sample, returning the buffers whose pointer is non-zero, then marks
        /// the queue empty: room is set for the reader and filled is reset for the player. Every
        /// caller holds _sync.
        /// </summary>
        private void DumpRawVideoSamples()
        {
            foreach (var rsi in _rawVideoSamples)
            {
                if (rsi.Bytes.Pointer != IntPtr.Zero)
                    BufferHelpersU.Return(rsi.Bytes);
            }
            _rawVideoSamples.Clear();
            _readingQueueFreed.Set();
            _readingQueueFilled.Reset();
        }

        /// <summary>
        /// Player loop: each pass takes one group of queued samples, decodes it with one
        /// FFmpegDecoder kept for the life of the loop, and raises the frames, paced by their
        /// timestamps and speed.
        /// </summary>
        protected override async Task PlayTaskThreadImpl(object o)
        {
            using (var decoder = new FFmpegDecoder())
            {
                var started = false;
                var pauseAwaited = false;
                // Starting at long.MaxValue makes the first frame's pacing gap negative when
                // forward and huge when backward, so that frame is shown without sleeping.
                // lastTime holds the clock time in milliseconds of the last shown frame.
                long lastPlayingTime = long.MaxValue;
                long lastTime = 0;

                var waitHandles = new[] { _permanentCancel.Token.WaitHandle, _readingQueueFilled };
                while (!_permanentCancel.IsCancellationRequested)
                {
                    var index = WaitHandle.WaitAny(waitHandles, ReconnectDelayMs);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        DefaultLog.Warn($"{this} - Wait timeout");
                        continue;
                    }
                    // Only index 1, samples queued, goes on; cancellation ends the loop through
                    // the while condition.
                    if (index != 1)
                        continue;
                    var samples = new LinkedList<RawVideoSample>();
                    var convertedSamples = new List<VideoSampleConvertedEventArgs>();

                    try
                    {
                        lock (_sync)
                        {
                            // Takes one group: the first sample plus everything up to, but not
                            // including, the next key frame. Each group is decoded
                            // as a unit, so a group should start with a sample the decoder can
                            // begin from.
                            while (_rawVideoSamples.First != null && !_permanentCancel.IsCancellationRequested)
                            {
                                var rs = _rawVideoSamples.First.Value;
                                if (samples.First != null && rs.IsKeyFrame)
                                    break;

                                samples.AddLast(rs);
                                _rawVideoSamples.RemoveFirst();
                            }
                           
                            // Once the group is taken, filled is reset if the queue is empty, and
                            // room is signaled below the threshold, which lets the reader request
                            // again.
                            if (!_permanentCancel.IsCancellationRequested)
                            {
                                if (_rawVideoSamples.Count == 0)
                                    _readingQueueFilled.Reset();
                                if (_rawVideoSamples.Count < SamplesReadingThreshold)
                                    _readingQueueFreed.Set();
                            }
                        }
                        var isAvailableToDecode = _scale || _decode;
                        foreach (var rsi in samples)
                        {
                            if (_permanentCancel.IsCancellationRequested)
                                break;

                            // Vca samples are passed on as text data and never decoded.
                            if (rsi.H2.Header.Type == SampleType.Vca)
                            {
                                await ProcessVcaSample(rsi);
                                continue;
                            }

                            if (isAvailableToDecode)
                            {
                                if (rsi.H2.Header.Type == SampleType.Video)
                                {
                                    // The first video sample after start, or after a failed
                                    // decode, sets up the decoder, and its codec and size are
                                    // recorded.
                                    if (!started)
                                    {
                                        var rs2 = rsi.H2;
                                        StreamHelper.InitializeDecoder(decoder, rs2);
                                        lock (_sync)
                                        {
                                            _decoderInitialCodec = rs2.Codec;
                                            _decoderInitialW = rs2.Width;
                                            _decoderInitialH = rs2.Height;
                                        }

                                        started = true;
                                    }
                                    var o2 = (DecodeOptions)o;

                                    // Each decoded frame gets its own rented output buffer of
                                    // LiveStream.MaxNetworkSampleSize; all of them are returned in
                                    // the finally once the group has been shown.
                                    var convertedSample = new VideoSampleConvertedEventArgs
                                                          {
                                                              Sample = BufferHelpersU.Rent(LiveStream.MaxNetworkSampleSize),
                                                              Time = rsi.H2.Time,
                                                              Format = (DecodedFormatType)o2.Format
                                                          };
                                    convertedSamples.Add(convertedSample);

                                    if (!decoder.Decode(new BufferPointer(rsi.Bytes.Pointer, rsi.H2.DataSize), (uint)o2.Format, o2.ScaleFactor, o2.X, o2.Y, ref convertedSample.Sample, ref convertedSample.Width, ref convertedSample.Height))
                                    {
                                        // A failed decode ends this group and makes the next video
                                        // sample set up the decoder again; its empty frame is not
                                        // shown.
                                        convertedSamples.Remove(convertedSample);
                                        BufferHelpersU.Return(convertedSample.Sample);
                                        started = false;
                                        break;
                                    }

                                    // Playback is marked active after each successful decode.
                                    UpdateIsPlaying(true);
                                }
                            }
                        }

                        // Forward shows frames first to last and backward last to first, so a
                        // group decoded from its key frame onward plays its later frames first
                        // when going backward.
                        bool isPlayingForward = _speed > 0;
                        int i = isPlayingForward ? 0 : convertedSamples.Count - 1;
                        while (i >= 0 && i < convertedSamples.Count)
                        {
                            // While a pause handle is set, the loop blocks once per shown frame
                            // until the handle is signaled or cancel fires. If the speed changed
                            // sign meanwhile, the walk through this group turns around from the
                            // current index.
                            if (_pause != null)
                            {
                                if (!pauseAwaited)
                                {
                                    double oldSpeed = _speed;
                                    WaitHandle.WaitAny(new[] { _pause, _permanentCancel.Token.WaitHandle });
                                    if (oldSpeed * _speed < 0)
                                        isPlayingForward = !isPlayingForward;
                                }
                                pauseAwaited = true;
                            }
                            var r = convertedSamples[isPlayingForward ? i++ : i--];
                            if (_permanentCancel.IsCancellationRequested)
                                break;

                            // Pacing gap: the timestamp distance divided by speed, measured
                            // against the millisecond clock. Example: frames 40 apart at speed 2
                            // give 20; if 5 ms have passed since the last shown frame, the loop
                            // sleeps 15. Backward, both signs are negative, so the gap stays
                            // positive. Gaps of 1000 or more are shown without sleeping.
                            var diff = (long)((r.Time - lastPlayingTime) / _speed);
                            var elapsed = UnixTime.UnixTimestamp_Milliseconds() - lastTime;
                            if (diff < 0)
                            {
                                DefaultLog.Debug($"{this} - Time diff is negative");
                            }
                            else if (diff < 1000 && elapsed < diff)
                            {
                                Thread.Sleep((int)(diff - elapsed));
                                if (_permanentCancel.IsCancellationRequested)
                                    break;
                            }

                            // Only frames beyond _time in the direction of play are shown, which
                            // skips frames already shown. Example: forward with _time 1000, frames
                            // 960, 1000 and 1040 show only 1040.
                            if (((_speed > 0 && r.Time > _time) || (_speed < 0 && r.Time < _time)))
                            {
                                lastTime = UnixTime.UnixTimestamp_Milliseconds();
                                _time = r.Time;

                                pauseAwaited = false;
                                // The handlers are awaited before the frame buffer goes back to
                                // the pool in the finally below.
                                await OnVideoSampleConverted(r);
                                lastPlayingTime = r.Time;
                            }
                        }
                    }
                    finally
                    {
                        // The converted buffers and the group's raw sample buffers are returned
                        // even when the pass breaks early on cancel or a failed decode.
                        foreach (var cs in convertedSamples)
                            BufferHelpersU.Return(cs.Sample);

                        foreach (var rsi in samples)
                        {
                            if (rsi.Bytes.Pointer != IntPtr.Zero)
                                BufferHelpersU.Return(rsi.Bytes);
                        }
                    }
                }
                // Reached when cancellation ends the loop.
                UpdateIsPlaying(false);
            }
        }

        /// <summary>
        /// Asks the server for a new archive session and takes the response body as the session id.
        /// The path is relative, so it is resolved against the client's base address.
        /// </summary>
        private async Task<string> CreateSessionAsync()
        {
            var client = Helpers.CreateHttpClientForServer(_locationConfig);
            using (var message = new HttpRequestMessage(HttpMethod.Get, $"/v2/archive/{_channelId}/createSession"))
            {
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                    // An error status creates no session.
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
            }
        }

        private async Task RemoveSessionAsync()
        {
            // Nothing is sent when no session was made.
            if (_apiSessionId.Length <= 0)
                return;

            var client = Helpers.CreateHttpClientForServer(_locationConfig);
            // The response is disposed so that its connection is free for the next request.
            using (var message = new HttpRequestMessage(HttpMethod.Get, "/v2/removeSession?sessionId=" + _apiSessionId))
            using (await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
            {
            }
        }

        /// <summary>
        /// Raises the raw Vca event with the sample's data read as a native string of DataSize
        /// bytes; a null sample gives an empty string.
        /// </summary>
        private async Task ProcessVcaSample(RawVideoSample rsi)
        {
            var args = new RawVcaSampleObtainedEventArgs
                       {
                           Data = rsi != null ? BufferHelpers.ExtractNativeString(new BufferPointer
                                                                                  {
                                                                                      Pointer = rsi.Bytes.Pointer,
                                                                                      Size = rsi.H2.DataSize
                                                                                  }) : "",
                       };

            OnRawVcaSampleObtained(args);
        }
    }
}
