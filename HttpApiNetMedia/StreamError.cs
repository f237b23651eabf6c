namespace HttpApiNetMedia
{
    /// <summary> Describes the most general type of media streaming error </summary>
    public enum StreamError
    {
        /// <summary>
        /// Zero, so an unset StreamError field reads as Unknown.
        /// </summary>
        Unknown = 0,
        General = 1,
        NoArchive = 2
    }
}
