namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Represents a LPR squawk target.
    /// </summary>
    public class UserLink
    {
        /// <summary>
        /// User's Id.
        /// </summary>
		public int Id { get; set; }
		
		/// <summary>
		/// User's Title.
		/// </summary>
        public string Title { get; set; }
	}
}
