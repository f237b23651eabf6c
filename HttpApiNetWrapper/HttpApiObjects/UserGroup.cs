namespace HttpApiNetWrapper.HttpApiObjects 
{
    /// <summary>
    /// A user group.  Not actually used as of right now.  All users
    /// are in the same group.
    /// </summary>
    public class UserGroup
    {
        /// <summary>
        /// Id.
        /// </summary>
		public int Id { get; set; }
		
		/// <summary>
		/// Title.
		/// </summary>
        public string Title { get; set; }
	}
}
