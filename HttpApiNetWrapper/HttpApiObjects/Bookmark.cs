namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Bookmark.
    /// </summary>
	public class Bookmark	
	{
		/// <summary>
		/// Id.
		/// </summary>
		public int Id { get; set; }
		/// <summary>
		/// Version. Changes when the API object is modified.
		/// </summary>
		public int Version { get; set; }
		/// <summary>
		/// Bookmark's title.
		/// </summary>
		public string Title { get; set; }
		/// <summary>
		/// Description.
		/// </summary>
		public string Description { get; set; }
		/// <summary>
		/// Actual object's id.
		/// </summary>
		public int ObjectId { get; set; }
		/// <summary>
		/// Range's start.
		/// </summary>
		public ulong From { get; set; }
		/// <summary>
		/// Range's end.
		/// </summary>
		public ulong To { get; set; }
		/// <summary>
		/// When the bookmark was created.
		/// </summary>
		public ulong Created { get; set; }
		/// <summary>
		/// Severity.
		/// </summary>
		public string Severity { get; set; }
		/// <summary>
		/// Color.
		/// </summary>
		public string Color { get; set; }
	}
}
