/*
 * Outcome of a download: whether it was cancelled and any error raised.
 */
using System;

namespace HttpApiNetWrapper
{
    public class DownloadResult 
    {
        public bool isCancelled { get; internal set; }
        public Exception Error { get; internal set; }
    }
}
