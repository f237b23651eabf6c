using System;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Two time forms exist. From and Till are double microseconds, while FromTs and TillTs are
    /// nullable 64-bit nanoseconds and may be absent. When present, the nanosecond pair gives the
    /// finer resolution. Cookie ties every report message to its search.
    /// </summary>
    public interface IReportRequest
    {
        /// <summary>
        /// A correlate id set by search requestor and must be used as correlation for all report requests and all messages, corresponding to this search request
        /// </summary>
        int Cookie { get; }

        /// <summary>
        /// From 0.9.0.11
        /// Start of report
        /// Convert to DateTime from UTC time Microseconds, represented as double format
        /// </summary>
        double From { get; }

        /// <summary>
        /// From 0.9.0.11
        /// End of report
        /// Convert to DateTime from UTC time Microseconds, represented as double format
        /// </summary>
        double Till { get; }

        /// <summary>
        /// From 0.9.0.10
        /// Start of report
        /// Convert to DateTime from UTC time nanoseconds, represented as int format
        /// </summary>
        Int64? FromTs { get; }

        /// <summary>
        /// From 0.9.0.10
        /// End of report
        /// Convert to DateTime from UTC time nanoseconds, represented as int format
        /// </summary>
        Int64? TillTs { get; }

    }
}
