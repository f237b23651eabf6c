/*
 * Plays a live channel over HTTP. Start launches a thread that opens a continuous multipart
 * request and reads parts until cancelled. VCA parts become text events. Video parts go through
 * DecodeContext, which rebuilds its decoder when the codec or resolution changes and drops samples
 * until a key frame. Each decoded frame is raised and awaited before the next part is read. One
 * rented output buffer serves all frames and is returned, with the request, when the loop ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using HttpApiNetWrapper;
using HttpApiNetWrapper.Functional;
using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetMedia {
using static HttpApiNetWrapper.OtherHelpers;

/// <summary>
/// Owns one decoder for a playback loop and decides when it must be rebuilt and which samples may
/// be fed to it.
/// </summary>
internal class DecodeContext : IDisposable {
    /// <summary>
    /// Static, so creating and disposing decoders is serialized across every stream in the process.
    /// </summary>
    private static readonly object FFSync = new object();
    private FFmpegDecoder _decoder;
    private SampleCodec? LastCodec;
    private uint? LastWidth;
    private uint? LastHeight;

    private readonly LiveStream _owner;
    private readonly DecodeOptions _decodeOpts;
    private IGenericLog DefaultLog => ((ISomethingWithGenericLog)_owner).DefaultLog;

    /// <summary>
    /// Both start true, so the first sample always builds a decoder and nothing is decoded before a
    /// key frame.
    /// </summary>
    private bool _restartDecoder = true;
    private bool _skipUntilNextKeyFrame = true;

    private readonly Once _once = new Once();

    public DecodeContext(LiveStream l, DecodeOptions decodeOpts) {
        _owner = l;
        _decodeOpts = decodeOpts;
    }

    public void Dispose() {
        // The body is skipped when _once.Register reports Dispose as already registered; Decode
        // checks the same name and throws.
        if(_once.Register(nameof(Dispose)))
            return;
        DefaultLog.Trace(LF2.Func_(this, $"{this} - terminating decoder"));
        lock(FFSync) {
            _decoder?.Dispose();
        }
    }

    /// <summary>
    /// Returns false when codec, width or height differs from the last assigned header. Nullable
    /// comparison means a first header checked against unset values counts as a change. Change
    /// messages are logged only when a previous value existed.
    /// </summary>
    private bool Equals(Header2 header) {
        var codecChanged = !(LastCodec == header.Codec);
        var sizeChanged = !(LastWidth == header.Width && LastHeight == header.Height);
        if (codecChanged || sizeChanged) {
            if (LastCodec != null && codecChanged) { DefaultLog.Trace(LF2.Func_(this, $"{this} - codec change ({LastCodec} -> {header.Codec})")); }
            if (LastWidth != null && sizeChanged) { DefaultLog.Trace(LF2.Func_(this, $"{this} - resolution change ({LastWidth}x{LastHeight} -> {header.Width}x{header.Height})")); }
            return false;
        }

        return true;
    }

    private void Assign(Header2 header) {
        LastCodec = header.Codec;
        LastWidth = header.Width;
        LastHeight = header.Height;
    }

    /// <summary>
    /// The old decoder is disposed and the new one is initialized from the header inside the FFSync
    /// lock; DecoderCreated is raised after the lock is released.
    /// </summary>
    private void AssignAndSwapDecoder(Header2 header) {
        DefaultLog.Trace(LF2.Func_(this, $"{this} - creating decoder"));
        Assign(header);
        lock(FFSync) {
            _decoder?.Dispose();
            _decoder = new FFmpegDecoder();
            StreamHelper.InitializeDecoder(_decoder, header);
        }
        _owner.OnDecoderCreated();
    }

    public bool Decode(RawSample item, ref BufferPointer decodedFrameBuffer, ref int decodedW, ref int decodedH) {
        if(_once.Check(nameof(Dispose)))
            throw new ObjectDisposedException($"{nameof(DecodeContext)}");

        if(_restartDecoder || !Equals(item.Header2)) {
            AssignAndSwapDecoder(item.Header2);
            _restartDecoder = false;
            // After a rebuild on a non-key frame, samples are dropped until a key frame arrives.
            if (!item.IsKeyFrame)
                _skipUntilNextKeyFrame = true;
        }

        if(_skipUntilNextKeyFrame) {
            if(!item.IsKeyFrame) {
                DefaultLog.Trace(LF2.Func_(this, $"{this} - skip non-key frame"));
                // Returning false tells the play loop to skip this sample without raising a frame.
                return false;
            }
            _skipUntilNextKeyFrame = false;
        }

        try {
            return DecodeImpl(item, ref decodedFrameBuffer, ref decodedW, ref decodedH);
        }
        catch {
            // Any decode exception forces a rebuild and a wait for a key frame on the next call,
            // then passes on to the play loop.
            _restartDecoder = true;
            _skipUntilNextKeyFrame = true;
            throw;
        }
    }

    private bool DecodeImpl(RawSample item, ref BufferPointer decodedFrameBuffer, ref int decodedW,
        ref int decodedH) {
        try {
            var ret = _decoder.Decode(
                item.SampleData,
                (uint)_decodeOpts.Format, _decodeOpts.ScaleFactor, _decodeOpts.X, _decodeOpts.Y,
                ref decodedFrameBuffer, ref decodedW, ref decodedH);

            // A false result without an exception still raises the decoding-error event, and the
            // caller skips the sample.
            if(!ret)
                _owner.OnDecodingErrorOccured(new DecodingErrorOccuredEventArgs());

            return ret;
        }
        catch (Exception ex) {
            DefaultLog.Error(LF2.Func_(this, ex.Message));
            _owner.OnDecodingErrorOccured(new DecodingErrorOccuredEventArgs());
            throw;
        }
    }
}

/// <summary>
/// Fields marked NonSerialized (user object, FPS counter, cancellation swap) are left out when the
/// stream is serialized.
/// </summary>
[Serializable]
public class LiveStream : Stream {
    [NonSerialized]
    public object UserObject;

    public event AsyncEventHandler<VideoStartedEventArgs> DecoderCreated;
    internal void OnDecoderCreated() {
        WaitHandlerEx(this, DecoderCreated, new VideoStartedEventArgs());
    }

    /// <summary>
    /// 48 MiB (48 × 1024 × 1024) rented for decoded output; Size is set back to this before every
    /// decode.
    /// </summary>
    private const int DefaultSampleBufferSize = 50331648;
    internal const int MaxNetworkSampleSize = 25165824; // 24 MB

    [NonSerialized]
    private readonly FpsCounterEx _playbackFpsCounter = new FpsCounterEx(250, 2500);
    [NonSerialized]
    private readonly CancellationSwap _cancellationSwap = new CancellationSwap();

    public LiveStream(Config config) : base(config) {
        DefaultLog.Trace(LF2.Func_(this, $"{this}"));
    }

    [Obsolete]
    public LiveStream(HttpApiLocation locationConfig, int channelId, bool isMainStream = true) : base(locationConfig,
        channelId, isMainStream) {
        DefaultLog.Trace(LF2.Func_(this, $"{this}"));
    }

    public override string ToString() {
        return $"({nameof(LiveStream)}) {_channelId}@{_locationConfig.Location}";
    }

    /// <summary>
    /// For channel 3 on the main stream this gives /v2/live/3/mainStream.
    /// </summary>
    private string GetStreamUri() {
        var v2 = "/v2/live/{0}/{1}";
        if(!_mainStream)
            return string.Format(v2, _channelId, "subStream");
        return string.Format(v2, _channelId, "mainStream");
    }

    private void ProcessVcaSample(BufferPointer bp) {
        // A zero native pointer yields an empty string instead of a read.
        var args = new RawVcaSampleObtainedEventArgs() {
            Data = bp.Pointer != IntPtr.Zero ? bp.ExtractNativeString() : ""
        };

        OnRawVcaSampleObtained(args);
    }

    public override void Start(DecodeOptions decodeOptions) {
        Thread localThreadRef;
        // The lock makes the check and the assignment of _playThread one step, so two concurrent
        // Start calls cannot both create a thread; the thread is started after the lock is
        // released.
        lock (_sync) {
            if (_playThread != null)
                throw new InvalidOperationException("Stream is already running");
            // A stream started again after Stop gets a token that is not cancelled.
            if (_permanentCancel.IsCancellationRequested)
                _permanentCancel = new CancellationTokenSource();

            _playThread = new Thread(PlayThreadProc)
                {Name = $"{this} - playback thread"};
            localThreadRef = _playThread;
        }
        DefaultLog.Debug(LF2.Func_($"{this}"));
        localThreadRef.Start(decodeOptions);
    }

    public override void Stop() {
        DefaultLog.Debug(LF2.Func_($"{this}"));
        // Runs before base.Stop, so the source that the play loop registered through the swap is
        // handled first.
        _cancellationSwap.SwapCancel(null);
        base.Stop();
    }

    private void EnsureResponse(ContinuousHttpRequest.HttpResponse response) {
        if (response.StatusCode != 200) {
            // A non-200 response with an X-Stream-Status header entry throws with that header name
            // as the message; otherwise the message carries the status code.
            var streamStatus = response.Headers.SingleOrDefault(x => x == "X-Stream-Status");
            if (streamStatus != null)
                throw new Exception("X-Stream-Status");

            throw new Exception($"'{this}' - Http error {response.StatusCode}");
        }
    }

    protected override Task PlayTaskThreadImpl(object o) {
        var decodeOptions = (DecodeOptions)o;

        var decodedFrameBuffer = new BufferPointer(IntPtr.Zero, 0);
        ContinuousVideoRequest req = null;
        try {
            var rBuffer = new Bytes(new byte[MaxNetworkSampleSize]);

            // The source is held in _cancellationSwap for Stop and also goes into the request
            // config.
            var cancelCts = _cancellationSwap.SwapCancel(new CancellationTokenSource());
            var cfg = new ContinuousHttpRequest.Config();
            cfg.Add(_config?.Factory);
            cfg.Add(_locationConfig);
            cfg.Add(GetStreamUri());
            cfg.Add(cancelCts);

            req = new ContinuousVideoRequest(cfg);
            req.Connect(ReconnectDelayMs);
            // A non-200 response throws here, before any output buffer is rented, so the finally
            // block only disposes the request.
            EnsureResponse(req.WaitResponseHeaders(rBuffer, ReconnectDelayMs));

            decodedFrameBuffer = BufferHelpersU.Rent(DefaultSampleBufferSize);

            using(var decContext = new DecodeContext(this, decodeOptions)) {
            // Both this condition and the check after the wait test _permanentCancel, so a stop
            // during a blocking wait ends the loop without processing that message.
            while (!_permanentCancel.IsCancellationRequested) {
                using (var item = req.WaitMultipartMessage(ReconnectDelayMs)) {
                    if (item == null)
                        break;
                    if (_permanentCancel.IsCancellationRequested) {
                        DefaultLog.Trace(LF2.Func_(this, $"{this} - cancel 1"));
                        break;
                    }
                    try {
                        if(SampleType.Vca == item.Type)  {
                            ProcessVcaSample(item.SampleData);
                            continue;
                        }

                        if(SampleType.Video != item.Type)  {
                            continue;
                        }

                        var dcW = 0;
                        var dcH = 0;
                        // Restores full capacity before each decode, since the same buffer is
                        // passed by ref and reused for every frame.
                        decodedFrameBuffer.Size = DefaultSampleBufferSize;
                        if(!decContext.Decode(item, ref decodedFrameBuffer, ref dcW, ref dcH)) {
                            continue;
                        }

                        _playbackFpsCounter.Update();

                        UpdateIsPlaying(true);
                        // Waiting on the handler task blocks the loop until subscribers finish, so
                        // the next decode does not overwrite the shared buffer while they read it.
                        OnVideoSampleConverted(new VideoSampleConvertedEventArgs(dcW, dcH, item.Header2.Time, decodedFrameBuffer,
                            (DecodedFormatType)decodeOptions.Format)).Wait();
                    }
                    catch (Exception ex) {
                        // Errors from one message, including rethrown decode failures, are logged
                        // and the loop moves on; DecodeContext has already flagged a rebuild.
                        DefaultLog.Error(ex);
                    }
                }
            }}
        }
        finally {
            // Runs on every exit path, including a failed connect: IsPlaying is cleared, the
            // buffer is returned only if it was rented, and the request is disposed.
            UpdateIsPlaying(false);
            if (decodedFrameBuffer.Pointer != IntPtr.Zero)
                BufferHelpersU.Return(decodedFrameBuffer);
            req?.Dispose();
        }

        return Task.FromResult(false);
    }

    protected override Task ReadTaskThreadImpl() {
        // Waits up to ReconnectDelayMs and returns early if the permanent cancel is signalled.
        _permanentCancel.Token.WaitHandle.WaitOne(ReconnectDelayMs);
        return Task.FromResult(false);
    }
}

public class RawVideoSampleObtainedEventArgs : EventArgs {
    public RawSample Sample;
}
}
