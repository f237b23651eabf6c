using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Object that represents status of an export.
    /// It's also the client's request that triggers the
    /// download of the export.
    /// </summary>
	public class ExportStatus
	{
		/// <summary>
		/// Session identifier.
		/// </summary>
		public string SessionId { get; set; }
		/// <summary>
		/// Progress (0-100).
		/// OBSOLETE.  Don't use.
		/// </summary>
		public float Progress { get; set; }
		/// <summary>
		/// Whether work has already been started.
		/// </summary>
		public bool WorkStarted { get; set; }
		/// <summary>
		/// Whether the export has been generated.
		/// This is a prerequisite for the files to download, and progress
		/// will remain at 0 until then.  If the generation suffered an
		/// error, then this will remain false.
		/// </summary>
		public bool Generated { get; set; }
		/// <summary>
		/// Whether the files aren't there anymore.  Session will have to
		/// be restarted.
		/// </summary>
		public bool Expired { get; set; }
		/// <summary>
		/// Values greater than 0 indicate active downloads.
		/// </summary>
		public int Downloading { get; set; }
        /// <summary>
        /// Start time of current export.
        /// </summary>
		public long StartTime { get; set; }
		/// <summary>
		/// End time of current export.
		/// </summary>
		public long EndTime { get; set; }
		/// <summary>
		/// Time at which next session's export's video should start.
		/// </summary>
		public long NextTime { get; set; }
		/// <summary>
		/// Requested start time of current export.  The actual StartTime
		/// might be before this if it's a filled last video in a sequence.
		/// </summary>
		public long RequestedStartTime { get; set; }
		/// <summary>
		/// Requested end time of current export.  The actual EndTime might
		/// be after this if it's a filled next video in a sequence.
		/// </summary>
		public long RequestedEndTime { get; set; }
		/// <summary>
		/// Filename extension for the generated export file.
		/// </summary>
		public string FileExtension { get; set; }
		/// <summary>
		/// Same as file name without the extension.
		/// </summary>
		public string Title { get; set; }		
	}
}
