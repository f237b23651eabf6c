using System;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Describes bookmark
    /// </summary>
    public interface IBookmark
    {
        /// <summary>
        /// Bookmark Id number
        /// </summary>
        int Id { get; }
        
        /// <summary>
        /// Channel to which this bookmark is attached
        /// </summary>
        IChannel Channel { get; }

        /// <summary>
        /// Title of the bookmark
        /// </summary>
        string Title{ get; }

        /// <summary>
        /// beginning date and time of bookmarking
        /// </summary>
        DateTime From { get; }

        /// <summary>
        /// end date and time of bookmarking
        /// </summary>
        DateTime To{ get; }
        /// <summary>
        /// Severity is set when the bookmark is created with CreateBookmarkAsync.
        /// </summary>
        BookmarkSeverity Severity { get; }
    }
}
