using System;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Server capabilities, features of the server.
    /// </summary>
    public class ServerCapabilities
    {
        /// <summary>
        /// Servers' title.
        /// </summary>
		public string Title { get; set; }
		/// <summary>
		/// VMS software version.
		/// </summary>
		public ulong Version { get; set; }
        /// <summary>
        /// OEM.
        /// </summary>
		public string OEM { get; set; }
        /// <summary>
        /// Whether license has a connection limit.
        /// </summary>
		public bool HasConnectionLimit { get; set; }
        /// <summary>
        /// Whether the user session API is supported.
        /// </summary>
		public bool SupportsUserSessions { get; set; }
        /// <summary>
        /// Whether JPEG snapshots are supported.
        /// </summary>
		public bool SupportsJpgSnapshots { get; set; }
        /// <summary>
        /// Server's timezone.
        /// </summary>
		public int TimeZoneBiasSeconds { get; set; }
        /// <summary>
        /// Whether audio playback is supported.
        /// </summary>
        public bool SupportsArchiveAudio { get; set; }
        /// <summary>
        /// Whether push notifications are supported.
        /// </summary>
        public bool SupportsEventNotifications { get; set; }
        /// <summary>
        /// Whether PTZ tours are supported.
        /// </summary>
        public bool SupportsPtzTours { get; set; }
        /// <summary>
        /// Whether device audio, mike or speakers, is supported.
        /// </summary>
        public bool SupportsDeviceAudio { get; set; }
        /// <summary>
        /// Whether on-file GPS is supported.
        /// </summary>
        public bool SupportsDeviceGPS { get; set; }
        /// <summary>
        /// Whether "archive types" feature is supported.  This is a misnomer,
        /// actual feature is listing of notable event types in playback.
        /// </summary>
        public bool SupportsArchiveTypes { get; set; }
        /// <summary>
        /// Whether offline video uploads are supported.  Channels that are disconnected
        /// can have their video added to the archive through OVU.
        /// </summary>
        public bool SupportsOfflineVideoUploads { get; set; }
        /// <summary>
        /// Whether motion on/off info/events are supported.  Not actually supported as of this writing.
        /// </summary>
        public bool SupportsMotionInfo { get; set; }
        /// <summary>
        /// Whether H265 uploads are supported.
        /// </summary>
        public bool SupportsH265Uploads { get; set; }

		/// <summary>
		/// Copies every capability flag; a new property has to be added here too or it is lost in
		/// copies.
		/// </summary>
		public ServerCapabilities Copy()
		{
			return new ServerCapabilities
			       {
				       Title = Title,
				       Version = Version,
				       OEM = OEM,
				       HasConnectionLimit = HasConnectionLimit,
				       SupportsUserSessions = SupportsUserSessions,
				       SupportsJpgSnapshots = SupportsJpgSnapshots,
				       TimeZoneBiasSeconds = TimeZoneBiasSeconds,
				       SupportsArchiveAudio = SupportsArchiveAudio,
				       SupportsEventNotifications = SupportsEventNotifications,
				       SupportsPtzTours = SupportsPtzTours,
				       SupportsDeviceAudio = SupportsDeviceAudio,
				       SupportsDeviceGPS = SupportsDeviceGPS,
				       SupportsArchiveTypes = SupportsArchiveTypes,
				       SupportsOfflineVideoUploads = SupportsOfflineVideoUploads,
				       SupportsMotionInfo = SupportsMotionInfo,
				       SupportsH265Uploads = SupportsH265Uploads
			       };
		}

        /// <summary>
        /// Converts the version UInt64 into an actual .Net version
        /// object for convenience.
        /// </summary>
        /// <param name="version">Version as UInt64</param>
        /// <returns>.Net version object.</returns>
        public static Version GetVersion(ulong version)
        {
            // The upper 32 bits hold major and minor, 16 bits each.
            var major = (int)(version >> 32);
            // The lower 32 bits hold build and revision, 16 bits each.
            var minor = (int)(version & 0xffffffff);
            // Each part lies between 0 and 65535, so it is never negative for Version.
            var ma = major >> 16;
            var mi = major & 0xffff;
            var ba = minor >> 16;
            var bu = minor & 0xffff;
            // For example, 0x0001000200030004 becomes 1.2.3.4.
            return new Version(ma, mi, ba, bu);
        }

        /// <summary>
        /// Json text for this API object.
        /// </summary>
        /// <returns>A string containing Json text for this object.</returns>
        public string JsonText()
        {
            // Indented output for readability, not for compact transfer.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
