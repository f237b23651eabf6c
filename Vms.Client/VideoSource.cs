/*
 * Controls one channel's video playback in live or archive mode and reports its state. Control
 * methods and event subscriptions first call the owning Channel's ThreadCheck, then forward to the
 * channel's stream methods and record the current SourceType. The stream side feeds PushSample and
 * UpdateBoundaries, which keep the last sample time and the sorted archive ranges. Together with
 * the mode, these make up every state update. Media samples reach subscribers directly on the
 * calling thread, whereas state updates are sent through the CallbackDispatcher.
 */
using HttpApiNetWrapper.EmbeddedHelpers;
using System;
using System.Collections.Generic;
using Vms.Common;

namespace Vms.Client
{
    internal class VideoSource : IVideoSourceWithEvents, IVideoSource
    {
        private readonly Channel _owner;
        private readonly HttpApiNetWrapper.CallbackDispatcher _dispatcher;

        private event EventHandler<MediaDataEventArgs> _mediaDataReceived;
        event EventHandler<MediaDataEventArgs> IVideoSourceWithEvents.MediaDataReceived
        {
            add
            {
                _owner.ThreadCheck();
                _mediaDataReceived += value;
            }
            remove
            {
                _owner.ThreadCheck();
                _mediaDataReceived -= value;
            }
        }

        private event EventHandler<VideoSourceStateUpdatedEventArgs> _videoSourceStateUpdated;
        event EventHandler<VideoSourceStateUpdatedEventArgs> IVideoSource.VideoSourceStateUpdated
        {
            add
            {
                _owner.ThreadCheck();
                _videoSourceStateUpdated += value;
            }

            remove
            {
                _owner.ThreadCheck();
                _videoSourceStateUpdated -= value;
            }
        }

        /// <summary>
        /// Time of the last pushed sample, starting at construction time; Stop and boundary updates
        /// report it.
        /// </summary>
        private DateTime _time = DateTime.UtcNow;
        /// <summary>
        /// Archive ranges from the primary stream, sorted by start; empty until the first boundary
        /// update.
        /// </summary>
        private IEnumerable<Range> _ranges = new List<Range>();
        private SourceType _sourceType;

        internal VideoSource(Channel owner, HttpApiNetWrapper.CallbackDispatcher disp)
        {
            _owner = owner;
            _dispatcher = disp;
        }

        public void StartLive()
        {
            StartLive(true);
        }

        public void StartLive(bool isMain)
        {
            _owner.ThreadCheck();

            _owner.RestartLiveStream(isMain);

            // The state event carries the current UTC time rather than the last sample time.
            _sourceType = SourceType.Live;
            OnVideoSourceStateUpdated(_sourceType, DateTime.UtcNow, _ranges);
        }

        public void StartArchive(DateTime time, double speed)
        {
            StartArchive(time, true, speed);
        }

        public void StartArchive(DateTime time, bool isMain, double speed)
        {
            _owner.ThreadCheck();

            // The requested time is converted to UTC, then to whole milliseconds since
            // UnixTime.Epoch. For example, 1.5 s after the epoch gives 1500, and the cast
            // truncates fractions of a millisecond.
            _owner.StartStoredStream(isMain, (long)time.ToUniversalTime().Subtract(UnixTime.Epoch).TotalMilliseconds, speed);

            _sourceType = SourceType.Record;
            // The event carries time as passed, without the UTC conversion used for the request.
            OnVideoSourceStateUpdated(_sourceType, time, _ranges);
        }

        public void NextFrame()
        {
            _owner.ThreadCheck();

            // Frame stepping, pause and resume throw VideoSourceException unless the most recent
            // start was an archive start.
            if(_sourceType == SourceType.Record)
            {
                _owner.NextStoredFrame();
            }
            else
            {
                throw new VideoSourceException("Source is not an archive");
            }
        }

        public void PreviousFrame()
        {
            _owner.ThreadCheck();

            if (_sourceType == SourceType.Record)
            {
                _owner.PreviousStoredFrame();
            }
            else
            {
                throw new VideoSourceException("Source is not an archive");
            }
        }

        public void Pause()
        {
            _owner.ThreadCheck();

            if (_sourceType == SourceType.Record)
            {
                _owner.PauseStoredStream();
            }
            else
            {
                throw new VideoSourceException("Source is not an archive");
            }
        }

        public void Resume()
        {
            _owner.ThreadCheck();

            if (_sourceType == SourceType.Record)
            {
                _owner.ResumeStoredStream();
            }
            else
            {
                throw new VideoSourceException("Source is not an archive");
            }
        }

        public void Stop()
        {
            _owner.ThreadCheck();

            // Both streams are stopped whatever the current mode.
            _owner.StopLiveStream();

            _owner.StopStoredStream();
            _sourceType = SourceType.None;
            OnVideoSourceStateUpdated(_sourceType, _time, _ranges);
        }

        /// <summary>
        /// No ThreadCheck here. Media handlers run synchronously before the state update is queued,
        /// so every sample also produces a state event with its time.
        /// </summary>
        internal void PushSample(MediaDataEventArgs args)
        {
            _time = args.Time;
            _mediaDataReceived?.Invoke(this, args);
            OnVideoSourceStateUpdated(_sourceType, args.Time, _ranges);
        }

        internal void UpdateBoundaries(HttpApiNetWrapper.HttpApiObjects.Streams stream, IList<HttpApiNetWrapper.Boundary> boundaries)
        {
            // Boundaries for other streams are ignored.
            if(stream == HttpApiNetWrapper.HttpApiObjects.Streams.Primary)
            { 

                List<Range> ranges = new List<Range>();

                foreach (var boundary in boundaries)
                {
                    // Boundary values are taken as millisecond offsets from UnixTime.Epoch; From
                    // 2000 and To 5000 give a range from 2 to 5 seconds after it.
                    ranges.Add(new Common.Range
                    {
                        From = UnixTime.Epoch.AddMilliseconds(boundary.From),
                        To = UnixTime.Epoch.AddMilliseconds(boundary.To)
                    });
                }

                ranges.Sort((one, another) => one.From.CompareTo(another.From));

                // A new list replaces the old one, so ranges handed out in earlier events are not
                // changed.
                _ranges = ranges;

                OnVideoSourceStateUpdated(_sourceType, _time, _ranges);
            }
        }

        private void OnVideoSourceStateUpdated(SourceType type, DateTime time, IEnumerable<Range> ranges)
        {
            // The handler field is read when the dispatcher runs the lambda, not when it is
            // queued. The lambda ignores its argument, for which null is passed.
            _dispatcher.Dispatch(_ => _videoSourceStateUpdated?.Invoke(this, new VideoSourceStateUpdatedEventArgs
            {
                Type = type,
                Time = time,
                Boundaries = ranges
            }), null);
        }
    }
}
