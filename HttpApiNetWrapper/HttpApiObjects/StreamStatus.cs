using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Status of a stream.
    /// </summary>
	[Serializable]
	public class StreamStatus
	{
		/// <summary>
		/// Actual bitrage.
		/// </summary>
		public int Bitrate { get; set; }
		/// <summary>
		/// Actual fps.
		/// </summary>
		public double Fps { get; set; }
		/// <summary>
		/// Actual resolution.
		/// </summary>
		public ResolutionStatus Resolution { get; set; }
		/// <summary>
		/// Stream's format, MJPEG or H264.
		/// </summary>
		public StreamImageType ImageType { get; set; }

	    /// <summary>
	    /// For example H264, 1920x1080 @ 25 fps (4000).
	    /// </summary>
	    public override string ToString()
	    {
		    return $"{ImageType}, {Resolution} @ {Fps} fps ({Bitrate})";
	    }

		public StreamStatus Copy()
		{
            // Resolution is copied deeply; a null Resolution stays null.
            return new StreamStatus { Bitrate = Bitrate, Fps = Fps, Resolution = Resolution?.Copy(), ImageType = ImageType };
		}
	}
}
