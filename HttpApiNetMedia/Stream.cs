namespace HttpApiNetMedia
{
    using HttpApiNetWrapper;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;

    /// Base class for any media streaming implementations
    [Serializable]
    public abstract class Stream
        : ISomethingWithGenericLog
    {
        // passed via the constructor
        protected readonly HttpApiLocation _locationConfig;
        /// <summary>
        /// Set once at construction; the two worker threads read these without locking.
        /// </summary>
        protected readonly int _channelId;
        protected readonly bool _mainStream;

        // non-serializable stuff

        [NonSerialized]
        protected CancellationTokenSource _permanentCancel = new CancellationTokenSource();

        /// <summary>
        /// Guards the thread references and _isPlaying, which are touched by the caller and both
        /// worker threads.
        /// </summary>
        protected readonly object _sync = new object();
        [NonSerialized]
        protected Thread _playThread;
        [NonSerialized]
        protected Thread _readThread;
        /// <summary>
        /// Pause in milliseconds before a failed read or play cycle is retried; Stop cuts it short
        /// through the cancel token.
        /// </summary>
        protected const int ReconnectDelayMs = 15000;

        protected bool _isPlaying;
        /// <summary>
        /// Null means not paused; a non-null handle is what the playback loop is expected to wait
        /// on.
        /// </summary>
        protected AutoResetEvent _pause;

        public Stream(Config cf)
        {
            _config = cf;
            // Taken from the config, so the config must carry a usable log before any other member
            // is used.
            DefaultLog = cf.MaybeLog;
            _locationConfig = cf.Location;
            _channelId = cf.ChannelId;
            _mainStream = cf.IsMainStream;
            DefaultLog.Trace(LF2.Func(this));
        }
        [Obsolete]
        public Stream(HttpApiLocation configuration, int channelId, bool isMainStream)
        {
            // The log is never null here either, so later Trace and Debug calls need no null
            // checks.
            DefaultLog = new NullRedirect();
            _locationConfig = configuration;
            _channelId = channelId;
            _mainStream = isMainStream;
        }

        /// <summary> Kicks off the streaming asynchronously </summary>
        public virtual void Start(DecodeOptions decodeOptions)
        {
            lock (_sync)
            {
                // Only this check is locked, so two concurrent Start calls can both pass it before
                // either thread is stored.
                if (_playThread != null || _readThread != null) {
                    throw new InvalidOperationException("Stream is already running");
                }
                // A stream started again after Stop gets a token that is not cancelled.
                if (_permanentCancel.IsCancellationRequested)
                    _permanentCancel = new CancellationTokenSource();
            }

            DefaultLog.Debug(LF2.Func_($"{this}"));
            var playThread = new Thread(PlayThreadProc)
            {
                Name = $"{this} - playback thread"
            };
            // The playback thread gets the decode options as its thread argument and passes them
            // on to PlayTaskThreadImpl.
            playThread.Start(decodeOptions);
            var readThread = new Thread(ReadThreadProc)
            {
                Name = $"{this} - read thread"
            };
            readThread.Start();
            lock (_sync)
            {
                _playThread = playThread;
                _readThread = readThread;
            }
        }

        /// <summary> Stops asynchronous streaming </summary>
        public virtual void Stop()
        {
            DefaultLog.Debug(LF2.Func_(this, 5, $"{this} - terminating .."));
            // Cancel comes first so both loops leave their retry waits and stop looping before the
            // joins below.
            _permanentCancel.Cancel();
            Thread playThread, readThread;
            lock (_sync)
            {
                playThread = _playThread;
                // Clearing the references under the lock is what lets a later Start pass its
                // running check.
                _playThread = null;
                readThread = _readThread;
                _readThread = null;
            }
            // The read thread is joined before the playback thread, and Join has no timeout, so
            // Stop blocks until each loop returns.
            if (readThread != null && readThread.IsAlive) {
                readThread.Join();
            }
            DefaultLog.Debug(LF2.Func_(this, 5, $"{this} - read terminated"));
            if (playThread != null && playThread.IsAlive) {
                playThread.Join();
            }
            DefaultLog.Debug(LF2.Func_(this, 5, $"{this} - play terminated"));
            DefaultLog.Debug(LF2.Func_(this, 5, $"{this} - terminated"));
        }

        /// <summary> raised after the starting </summary>
        public event AsyncEventHandler<VideoStartedEventArgs> VideoStarted;
        /// <summary> raised before stopping </summary>
        public event AsyncEventHandler<VideoStoppedEventArgs> VideoStopped;
        /// <summary> raised when a video sample is extracted but not decoded </summary>
        public event AsyncEventHandler<RawVcaSampleObtainedEventArgs> RawVcaSampleObtained;
        /// <summary> raised when a video sample is extracted but not decoded </summary>
        public event AsyncEventHandler<RawVideoSampleObtainedEventArgs> RawVideoSampleObtained;
        /// <summary> raised when an video sample's been successfully decoded </summary>
        public event AsyncEventHandler<VideoSampleDecodedEventArgs> VideoSampleDecoded;
        /// <summary> regular pixel format, can be displayed as a separate video </summary>
        public event AsyncEventHandler<VideoSampleConvertedEventArgs> VideoSampleConverted;
        /// <summary> general stream errors, report to the user </summary>
        public event AsyncEventHandler<StreamErrorOccuredEventArgs> StreamErrorOccured;
        /// <summary> general decoding errors, report to the user </summary>
        public event AsyncEventHandler<DecodingErrorOccuredEventArgs> DecodingErrorOccured;

        /// <summary> Initiates pause - must be used with Resume() (recording only) </summary>
        public void Pause()
        {
            // The first Pause creates the handle unsignalled; a repeated Pause reuses it and
            // resets any pending signal.
            if (_pause == null) {
                _pause = new AutoResetEvent(false);
            }
            else {
                _pause.Reset();
            }
        }

        /// <summary> Terminates pause </summary>
        public void Resume()
        {
            if (_pause != null) {
                var temp = _pause;
                // Cleared before Set so that a woken waiter sees the stream as no longer paused.
                _pause = null;
                temp.Set();
            }
        }

        /// <summary> Finishes pause and goes to the next chunk (recording only) </summary>
        public virtual void Next()
        {
            // Signals without clearing the handle, so the pause stays in place after one step; the
            // chunk move itself is left to overrides.
            _pause?.Set();
        }

        /// <summary> Finishes pause and goes to the previous chunk (recording only) </summary>
        public virtual void Previous()
        {
            _pause?.Set();
        }

        /// <summary> Gets a value indicating whether the streaming is playing or not </summary>
        public bool IsPlaying
        {
            get {
                lock (_sync) {
                    return _isPlaying;
                }
            }
        }

        /// <summary> Raises the VideoStarted event </summary>
        protected virtual void OnVideoStarted(VideoStartedEventArgs e)
        {
            // Event handlers are waited on synchronously here, unlike the Task-returning raisers
            // below, which are awaited.
            OtherHelpers.WaitHandlerEx(this, VideoStarted, e);
        }

        /// <summary> Raises the VideoStopped event </summary>
        protected virtual void OnVideoStopped(VideoStoppedEventArgs e)
        {
            OtherHelpers.WaitHandlerEx(this, VideoStopped, e);
        }

        /// <summary> Raises the RawVcaSampleObtained event </summary>
        protected virtual void OnRawVcaSampleObtained(RawVcaSampleObtainedEventArgs e)
        {
            OtherHelpers.WaitHandlerEx(this, RawVcaSampleObtained, e);
        }

        /// <summary> Raises the RawVideoSampleObtained event </summary>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected virtual async Task OnRawVideoSampleObtained(RawVideoSampleObtainedEventArgs e)
        {
            await OtherHelpers.InvokeHandlerEx(this, RawVideoSampleObtained, e);
        }

        /// <summary> Raises the VideoSampleDecoded event </summary>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected virtual async Task OnVideoSampleDecoded(VideoSampleDecodedEventArgs e)
        {
            await OtherHelpers.InvokeHandlerEx(this, VideoSampleDecoded, e);
        }

        /// <summary> Raises the VideoSampleConverted event </summary>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected virtual async Task OnVideoSampleConverted(VideoSampleConvertedEventArgs e)
        {
            await OtherHelpers.InvokeHandlerEx(this, VideoSampleConverted, e);
        }

        /// <summary> Raises the StreamErrorOccured event </summary>
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        protected virtual async Task OnStreamErrorOccured(StreamErrorOccuredEventArgs e)
        {
            await OtherHelpers.InvokeHandlerEx(this, StreamErrorOccured, e);
        }

        /// <summary> Raises the DecodingErrorOccured event </summary>
        internal virtual void OnDecodingErrorOccured(DecodingErrorOccuredEventArgs e)
        {
            OtherHelpers.WaitHandlerEx(this, DecodingErrorOccured, e);
        }

        /// <summary> Playback thread cycle infinitely </summary>
        protected virtual void PlayThreadProc(object o)
        {
            while (!_permanentCancel.IsCancellationRequested) {
                try {
                    // Wait gives up on cancellation and throws OperationCanceledException, even if
                    // the cycle is still running.
                    PlayTaskThreadImpl(o).Wait(_permanentCancel.Token);
                }
                catch (Exception exc) {
                    // Cancellation is not logged as a fault, but it still falls through to the
                    // retry wait, which returns at once once cancelled.
                    if (!(exc is OperationCanceledException)) {
                        DefaultLog.Debug(exc.MostInnerException());
                    }
                    DefaultLog.Debug(LF2.Func_(this, $"{this} - waiting to retry .."));
                    // WaitOne returns true when Stop cancels, ending the delay early; the while
                    // condition then exits the loop.
                    var canceled = _permanentCancel.Token.WaitHandle.WaitOne(ReconnectDelayMs);
                    if (!canceled) {
                        DefaultLog.Debug(LF2.Func_(this, $"{this} - retrying .."));
                    }
                }
            }
            DefaultLog.Trace(LF2.Func_(this, "exit"));
        }

        protected virtual void ReadThreadProc(object o)
        {
            while (!_permanentCancel.IsCancellationRequested) {
                try {
                    // A cycle that ends normally is restarted at once with no delay; only
                    // exceptions get the reconnect pause.
                    ReadTaskThreadImpl().Wait(_permanentCancel.Token);
                }
                catch (Exception exc) {
                    // Unlike the playback loop, a cancellation skips the delay and goes straight
                    // back to the loop condition.
                    if (!(exc is OperationCanceledException)) {
                        DefaultLog.Debug(exc.MostInnerException());
                        var canceled = _permanentCancel.Token.WaitHandle.WaitOne(ReconnectDelayMs);
                        if (!canceled) {
                            DefaultLog.Debug(LF2.Func_(this, $"{this} - retrying ({ReconnectDelayMs}) .."));
                        }
                    }
                }
            }
            DefaultLog.Trace(LF2.Func_(this, "exit"));
        }

        /// <summary> Single cycle of media streaming to the end </summary>
        protected abstract Task PlayTaskThreadImpl(object o);

        protected abstract Task ReadTaskThreadImpl();

        /// <summary> Resets the IsPlaying state and raises appropriate events </summary>
        protected void UpdateIsPlaying(bool value)
        {
            // The old value is read and replaced in one locked step so that each change raises
            // exactly one event.
            var wasPlaying = false;
            lock (_sync) {
                wasPlaying = _isPlaying;
                _isPlaying = value;
            }
            // Events are raised outside the lock, and only on a real change; setting the same
            // value twice raises nothing.
            if (wasPlaying != value) {
                DefaultLog.Trace(LF2.Func_(this, $"{value}"));
                if (value) {
                    OnVideoStarted(new VideoStartedEventArgs());
                }
                else
                {
                    OnVideoStopped(new VideoStoppedEventArgs());
                }
            }
        }


        [Serializable]
        public class Config : CanBeConfiguredFromFactory
        {
            public HttpApiLocation Location;
            public int ChannelId;
            public void Add(HttpApiLocation apiLocation)
            {
                Location = apiLocation;
            }

            public void Add(int channelId)
            {
                ChannelId = channelId;
            }

            public void Add(bool isMainStream)
            {
                IsMainStream = isMainStream;
            }
            /// <summary>
            /// Defaults to the main stream when Add(bool) is never called.
            /// </summary>
            public bool IsMainStream = true;
        }



        [NonSerialized]
        protected readonly IGenericLog DefaultLog;
        protected readonly Config _config;
        /// <summary>
        /// Explicit implementation that exposes the protected log through the interface.
        /// </summary>
        IGenericLog ISomethingWithGenericLog.DefaultLog => DefaultLog;
    }
}
