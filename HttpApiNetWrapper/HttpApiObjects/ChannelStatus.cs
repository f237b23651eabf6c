using System;
using System.Linq;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Status of a channel.
    /// </summary>
	[Serializable]
	public class ChannelStatus
	{
		/// <summary>
		/// Resource's id.
		/// </summary>
		public uint ResourceId { get; set; }
		/// <summary>
		/// Result as OS error code.
		/// </summary>
		public int ResultCode { get; set; }
		/// <summary>
		/// Whether the channel has lost video.
		/// </summary>
		public int VideoLost { get; set; }
		/// <summary>
		/// How long video was lost in milliseconds.
		/// If there's several streams, and only some of them are lost,
		/// then that time will be counted, and the value will change
		/// as more video is actually lost.
		/// </summary>
		public double VideoLostTime { get; set; }
		/// <summary>
		/// Active video streams.
		/// </summary>
		public StreamStatus[] Streams { get; set; }
		/// <summary>
		/// Active video recordings.
		/// </summary>
		public RecordingStatus[] Recordings { get; set; }

		/// <summary>
		/// Deep copy: streams and recordings are copied element by element.
		/// </summary>
		public ChannelStatus Copy()
		{
			// Throws if Streams or Recordings is null, since Select is called on them directly.
			return new ChannelStatus
			       {
				       ResourceId = ResourceId,
				       ResultCode = ResultCode,
				       VideoLost = VideoLost,
				       VideoLostTime = VideoLostTime,
				       Streams = Streams.Select(x => x.Copy()).ToArray(),
				       Recordings = Recordings.Select(x => x.Copy()).ToArray()
			       };
		}
	}
}
