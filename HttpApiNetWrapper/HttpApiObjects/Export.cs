namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Container for the session id.
    /// </summary>
	public class Export
	{
		/// <summary>
		/// Session identifier.
		/// </summary>
		public string SessionId { get; set; }
	}
}
