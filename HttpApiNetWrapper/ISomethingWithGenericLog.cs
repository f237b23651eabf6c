namespace HttpApiNetWrapper
{
    /// <summary>
    /// API objects w/ protected constructors for which logging object inherited from NLog.Logger can be passed for logging to common log-file or log-window
    /// </summary>
    public interface ISomethingWithGenericLog
    {
        /// <summary>
        /// This is the log that API objects write to when the caller supplies none of their own.
        /// </summary>
        IGenericLog DefaultLog { get; }
    }

}
