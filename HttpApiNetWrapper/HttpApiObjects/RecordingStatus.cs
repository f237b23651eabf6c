using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Recording's status.
    /// </summary>
    [Serializable]
	public class RecordingStatus
	{
		/// <summary>
		/// Which stream is being recorded.
		/// </summary>
		public StreamType StreamType { get; set; }
		/// <summary>
		/// Reason or error code as OS error code.
		/// </summary>
		public int ResultCode { get; set; }
		/// <summary>
		/// Recording status.
		/// </summary>
		public int Status { get; set; }
		/// <summary>
		/// Storage location.
		/// </summary>
		public int StorageId { get; set; }
		/// <summary>
		/// Storage diretory.
		/// </summary>
		public string Directory { get; set; }

		/// <summary>
		/// Every field is a value or a string, so this member-wise copy shares no mutable state.
		/// </summary>
		public RecordingStatus Copy()
		{
			// Copies all five fields, including Directory.
			return new RecordingStatus { StreamType = StreamType, ResultCode = ResultCode, Status = Status, StorageId = StorageId, Directory = Directory };
		}
	}
}
