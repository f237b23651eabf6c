/*
 * Holds export settings: archive stream, video format, container, audio stream, resolution, time
 * range and subtitle settings. The parameterless constructor fills in defaults. The copy
 * constructor duplicates another instance and clones its subtitle settings rather than sharing
 * them.
 */
using Vms.Common;

namespace Vms.Client
{
	public class ExportDescription
	{
        /// <summary>
        /// From and To are not set here, so they keep default(DateTime) until assigned.
        /// </summary>
        public ExportDescription()
        {
            ArchiveStreamType = ArchiveStreamType.Main;
            VideoFormat = VideoFormat.Original;
            VideoContainerType = VideoContainerType.AVI;
            AudioStreamType = AudioStreamType.MainOrSubStream;
            ResolutionType = ResolutionType.Original;
            SubtitlesDescription = new SubtitlesDescription();
        }

        /// <summary>
        /// A null argument, or one whose SubtitlesDescription is null, throws
        /// NullReferenceException. Changes to the copy's subtitle settings leave the source
        /// untouched.
        /// </summary>
        public ExportDescription(ExportDescription exportDescription)
        {
            ArchiveStreamType = exportDescription.ArchiveStreamType;
            VideoFormat = exportDescription.VideoFormat;
            VideoContainerType = exportDescription.VideoContainerType;
            AudioStreamType = exportDescription.AudioStreamType;
            ResolutionType = exportDescription.ResolutionType;
            From = exportDescription.From;
            To = exportDescription.To;
            SubtitlesDescription = new SubtitlesDescription(exportDescription.SubtitlesDescription);
        }

		public ArchiveStreamType ArchiveStreamType { get; set; }
		public VideoFormat VideoFormat { get; set; }
		public VideoContainerType VideoContainerType { get; set; }
		public AudioStreamType AudioStreamType { get; set; }
		public ResolutionType ResolutionType { get; set; }
		public System.DateTime From { get; set; }
		public System.DateTime To { get; set; }
		public SubtitlesDescription SubtitlesDescription { get; set; }
	}

    public enum AudioStreamType
    {
        MainOrSubStream = 1,
        EdgeOrOffline = 2
    }

    public enum ResolutionType
    {
        Original = 1,
        Quater = 2
    }

    /// <summary>
    /// Values are explicit and skip 2 and 3, so casting MP4 to int gives 4, and renumbering changes
    /// those integers.
    /// </summary>
    public enum VideoContainerType
    {
        AVI = 1,
        MP4 = 4,
        MKV = 5
    }

    public enum VideoFormat
    {
        Original = 1,
        JPEG = 2,
        Uncompressed = 3,
        VP8 = 4
    }
}
