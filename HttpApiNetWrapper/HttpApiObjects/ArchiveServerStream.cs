namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// An archive server stream object, representing licensing.
    /// </summary>
    public class ArchiveServerStream
    {
        /// <summary>
        /// Server's id.
        /// </summary>
		public int Id { get; set; }
		/// <summary>
		/// Number of streams.
		/// </summary>
        public int Streams { get; set; }
	}
}
