namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// User object used in UserManagement.
    /// </summary>
    public class User
    {
        /// <summary>
        /// User's id.  If 0, will be replace by an automatically 
        /// generated one.
        /// </summary>
		public int Id { get; set; }
		/// <summary>
		/// User's title/name.  Will be used to generate the Id
		/// if it's not provided and there's no other user with
		/// the same title.
		/// </summary>
		public string Title { get; set; }
		/// <summary>
		/// User's real name.
		/// </summary>
		public string FullName { get; set; }
		/// <summary>
		/// User's email address.
		/// </summary>
		public string EMail { get; set; }
		/// <summary>
		/// Status of this particular user, but not actually used as of right now.
		/// </summary>
		public bool Enabled { get; set; }
	}
}
