namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Used to notify that some resources have been updated.
    /// </summary>
    internal class ResourceUpdateNotification
    {
		/// <summary>
		/// Added and Updated hold full objects, while Removed holds only ids.
		/// </summary>
		public UpdatedResources Added { get; set; }
		public UpdatedResources Updated { get; set; }
		public UpdatedResourceIds Removed { get; set; }
    }
}
