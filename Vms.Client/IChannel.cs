using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Represents video channel. It's identified by Uid and consists of Ptz controls, 
    /// ability for creating video sources, exports and bookmarks
    /// </summary>
    public interface IChannel
	{
		
        /// <summary>
        /// id for video channels
        /// </summary>
		int Id { get; }
        
        /// <summary>
        /// Server identifier
        /// </summary>
        int ServerId { get; }
 
        /// <summary>
        /// Identifier
        /// </summary>
        System.Guid Uid { get; }
       
        /// <summary>
        /// Channel name
        /// </summary>
		string Title { get; }

        /// <summary>
        /// Channel's location
        /// </summary>
        string Location { get; }

        /// <summary>
        /// Creates video source of the channel
        /// </summary>
        /// <see cref="IVideoSource"/>
        IVideoSource CreateVideoSource();
        /// <summary>
        /// export creation
        /// </summary>
        /// <see cref="IExport"/>
		IExport CreateExport();
        /// <summary>
        ///  list of pan-tilt presets
        /// </summary>
        IList<IPtzPreset> PtzPresets { get; }

        /// <summary>
        ///  list of pan-tilt-zoom tours
        /// </summary>
        IList<IPtzTour> PtzTours { get; }

        /// <summary>
        /// Can the camera be turned up/down on the ptz scheme.
        /// </summary>
        bool CanPanTilt { get; }

        /// <summary>
        /// Can the camera be zoomed on the ptz scheme
        /// </summary>
        bool CanZoom { get; }

        /// <summary>
        /// Can the camera be focused on the ptz circuit
        /// </summary>
        bool CanFocus { get; }

        /// <summary> 
        /// Can automatic focus on the camera be set on the ptz circuit
        /// </summary>
        bool CanAutoFocus { get; }

        /// <summary> 
        /// Opening and closing the aperture of the camera on the ptz cycle.
        /// </summary>
        bool CanIris { get; }

        /// <summary> 
        /// Can the aperture open on the ptz circuit
        /// </summary>
        bool CanAutoIris { get; }

        /// <summary> 
        /// Can the camera position be a ptz preset
        /// </summary>
        bool CanOverwritePreset { get; }

        /// <summary>
        /// Is it possible to set the current position of the camera as a ptz preset 
        /// </summary>
        bool CanAddPreset { get; }
        
        /// <summary>
        /// Can the ptz preset be deleted
        /// </summary>
        bool CanRemovePreset { get; }

        /// <summary>
        /// Is it possible to start ptz presets on the camera
        /// </summary>
        bool CanActivatePreset { get; }

        /// <summary>
        /// Can ptz tours be configured on the camera
        /// </summary>
        bool CanManagePTZTours { get; }

        /// <summary>
        /// Can ptz runs be launched on the camera
        /// </summary>
        bool CanControlPTZTours { get; }

        /// <summary>
        /// Turning the camera on the ptz
        /// </summary>
        /// <param name="panSpeed"> Camera turn speed </param>
        Task PanAsync(float panSpeed);

        /// <summary>
        /// Turning the camera up/down on the ptz
        /// </summary>
        /// <param name="tiltSpeed">Speed of camera ascent/descent</param>
        Task TiltAsync(float tiltSpeed);

        /// <summary>
        ///  Rotating the camera on the ptz and up/down
        /// </summary>
        /// <param name="panSpeed">turn speed</param>
        /// <param name="tiltSpeed">up/down speed</param>
        Task RotateAsync(float panSpeed, float tiltSpeed);

        /// <summary>
        /// Zooming the camera on the ptz
        /// </summary>
        /// <param name="speed">Zooming speed</param>
        Task ZoomAsync(float speed);

        /// <summary>
        ///  Focusing the camera on the ptz
        /// </summary>
        /// <param name="speed">focusing speed</param>
        Task FocusAsync(float speed);

        /// <summary>
        /// auto focus the camera on the ptz
        /// </summary>
        Task AutoFocusAsync();

        /// <summary>
        /// Opening/closing the aperture on the camera on the ptz
        /// </summary>
        /// <param name="speed">negative speed - closing, positive speed - opening</param>
        Task IrisAsync(float speed);

        /// <summary>
        ///  auto open the aperture of the camera on the ptz
        /// </summary>
        Task AutoIrisAsync();

        /// <summary>
        /// stops the ptz tour on the camera
        /// </summary>
        Task DeactivatePTZTourAsync();

        /// <summary>
        /// Archive availability ranges for the selected archive stream
        /// </summary>
        /// <param name="archiveStreamType">archive stream type</param>
        /// <returns>Collection of ranges where the archive is available</returns>
        Task<IReadOnlyCollection<Range>> GetArchiveBoundariesAsync(ArchiveStreamType archiveStreamType);

        /// <summary>
        /// Creates bookmark
        /// </summary>
        /// <param name="title"> bookmark title</param>
        /// <param name="severity"> bookmark severity </param>
        /// <param name="dateTime">date and time bookmarking</param>
        Task CreateBookmarkAsync(string title, BookmarkSeverity severity, DateTime dateTime);

        /// <summary>
        /// Bookmark Request
        /// </summary>
        /// <param name="from">Bookmark Performance Start Time</param>
        /// <param name="to">Bookmark Execution End Time</param>
        /// <param name="orderBy">sort order by (ascending / descending) </param>

        Task<IEnumerable<IBookmark>> GetBookmarksAsync(DateTime from, DateTime to, BookmarkOrder orderBy);

        /// <summary>
        /// Bookmark Request
        /// </summary>
        /// <param name="from">Bookmark Performance Start Time</param>
        /// <param name="to">Bookmark Execution End Time</param>
        /// <param name="orderBy">sort order by (ascending / descending)</param>
        /// <param name="limit">limits the maximum number of markers returned</param>

        Task<IEnumerable<IBookmark>> GetBookmarksAsync(DateTime from, DateTime to, BookmarkOrder orderBy, int limit);
    }
}
