using System;

using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Describes video source
    /// </summary>
    public interface IVideoSource
    {
        /// <summary>
        /// launches the broadcast
        /// </summary>
		void StartLive();

        /// <summary>
        /// launches broadcast from
        /// </summary>
        /// <param name="isMain"> if true, the video will be with better resolution</param>
		void StartLive(bool isMain);

        /// <summary>
        /// Run archive from
        /// </summary>
        /// <param name="time"> start time </param>
        /// <param name="speed"> Playback Speed</param>
		void StartArchive(DateTime time, double speed = 1);

        /// <summary>
        /// Run archive from
        /// </summary>
        /// <param name="time">start time</param>
        /// <param name="isMain">if true, the video will be with better resolution</param>
        /// <param name="speed">Playback Speed</param>
        void StartArchive(DateTime time, bool isMain, double speed = 1);

        /// <summary>
        /// Stop execution of the video source
        /// </summary>
        void Stop();

        /// <summary>
        /// Suspends the video source
        /// </summary>
        void Pause();

        /// <summary>
        /// Resumes paused execution of the video source
        /// </summary>
        void Resume();

        /// <summary>
        /// switching to the next content frame if display is paused
        /// </summary>
        void NextFrame();

        /// <summary>
        ///  switching to the previous frame of displayed when paused
        /// </summary>
        void PreviousFrame();

        /// <summary>
        /// Raised when the state of the video source is updated
        /// </summary>
        event EventHandler<VideoSourceStateUpdatedEventArgs> VideoSourceStateUpdated;
    }

    /// <summary>
    /// Variant that also hands out the received media data through an event.
    /// </summary>
    public interface IVideoSourceWithEvents : IVideoSource
    {
        event EventHandler<MediaDataEventArgs> MediaDataReceived;
    }
}
