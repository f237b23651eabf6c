using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Threading.Tasks;
using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// An event handler that returns a Task, so the raiser can await its handlers.
    /// </summary>
    public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);


    /// <summary>
    /// Lets a raiser of async events pass on an exception thrown by a handler, together with the
    /// handler and its arguments.
    /// </summary>
    public interface HasTypicalAsyncEventErrorHandler
    {
        void HandleErrorInHandler<T>(AsyncEventHandler<T> handler, T args, Exception ex, string handlerArgumentTypeName);
    }
    
    /// <summary>
    /// A channel with PTZ control, export sessions and bookmarks.
    /// </summary>
    public interface IChannelEx : IChannel, IResource
    {
        /// <summary>
        /// Gets IServer when channel was created
        /// </summary>
        IServer ServerObject { get; }
        /// <summary>
        /// Location of the channel, e.g. camera:0/7
        /// </summary>
        string Location { get; }

        IDictionary<Streams, IEnumerable<Archive>> Archives { get; }
        
        Task ActivatePTZPresetAsync(PtzPreset ptzPreset);
        Task ActivatePTZTourAsync(PtzTour ptzTour);
        Task DeactivatePTZTourAsync();

        /// <summary>
        /// Starts continuous movement to the defined direction with 
        /// specified speeds. Next move command automatically stops
        /// current movement (if any).
        /// </summary>
        /// <param name="panSpeed">Pan speed (-1.0 to 1.0)</param>
        /// <param name="tiltSpeed">Tilt speed (-1.0 to 1.0)</param>
        /// <returns></returns>
        Task PanTiltAsync(float panSpeed, float tiltSpeed);

        /// <summary>
        /// Starts continuous optical zoom change with specified ‘velocity’. 
        /// Zoom command automatically stops current movement (if any).
        /// </summary>
        /// <param name="speed">Zoom speed (-1.0 to 1.0)</param>
        /// <returns></returns>
        Task ZoomAsync(float speed);

        /// <summary>
        /// Starts continuous optical focus change with specified ‘velocity’. 
        /// Focus command automatically stops current focus movement (if any).
        /// </summary>
        /// <param name="speed">Focus speed (-1.0 to 1.0)</param>
        /// <returns></returns>
        Task FocusAsync(float speed);

        /// <summary>
        /// Automatically changes focus so that it’s optimal for the currently 
        /// active target (if target tracking is enabled) or the central 
        /// part of the image (otherwise). 
        /// </summary>
        /// <returns></returns>
        Task AutoFocusAsync();

        /// <summary>
        /// Starts continuous optical iris change with specified ‘velocity’. 
        /// Iris command automatically stops current iris movement (if any).
        /// </summary>
        /// <param name="speed">Iris speed (-1.0 to 1.0)</param>
        /// <returns></returns>
        Task IrisAsync(float speed);

        /// <summary>
        /// Automatically changes iris diameter so that it’s optimal for the currently 
        /// active target (if target tracking is enabled) or the central
        /// part of the image (otherwise). 
        /// </summary>
        /// <returns></returns>
        Task AutoIrisAsync();

        /// <summary>
        /// Creates a server-side export session for the time range from–to and returns its session
        /// id, which the status, download and destroy calls use.
        /// </summary>
        Task<string> CreateExportSessionAsync(int streamType, long from, long to, 
            int videoContainerType, int audioStreamType, int resolutionType, int videoFormat,
            string textFormat,
            string font,
            int fontSize,
            uint backgroundColor,
            uint foregroundColor,
            uint shadowColor,
            int strikeout,
            int bold,
            int italic,
            int underline,
            int format,
            int position,
            int dataSource
            );

        Task<ExportStatus> GetExportStatusAsync(string sessionId);

        Task DestroyExportSessionAsync(string sessionId);
        Task<DownloadResult> DownloadExportAsync(string sessionId, string fileName, IProgress<float> progress);

        Task CreateBookmarkAsync(string title, string severity, long time);
        Task<IEnumerable<Bookmark>> GetBookmarksAsync(long from, long to, string order, int countLimit);
    }
}
