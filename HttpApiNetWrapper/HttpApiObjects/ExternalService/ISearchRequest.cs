using System;
using System.Collections.Generic;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// This uses the same time pairs as IReportRequest: double microseconds plus optional
    /// nanosecond values.
    /// </summary>
    public interface ISearchRequest
    {
        /// <summary>
        /// This cookie is the correlation id that later reports and cancellations reuse.
        /// </summary>
        int Cookie { get; }

        /// <summary>
        /// Start of search
        /// Convert to DateTime from UTC time Microseconds, represented as double format
        /// </summary>
        double From { get; }

        /// <summary>
        /// End of search
        /// Convert to DateTime from UTC time Microseconds, represented as double format
        /// </summary>
        double Till { get; }

        /// <summary>
        /// Start of search
        /// Convert to DateTime from UTC time nanoseconds, represented as int format
        /// </summary>
        Int64? FromTs { get; }

        /// <summary>
        /// End of search
        /// Convert to DateTime from UTC time nanoseconds, represented as int format
        /// </summary>
        Int64? TillTs { get; }

        /// <summary>
        /// Criteria are matched to the service's offered criteria by Name.
        /// </summary>
        IEnumerable<ISearchCriteria> Criteria { get; }
    }
}
