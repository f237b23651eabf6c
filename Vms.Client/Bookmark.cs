/*
 * Holds the data of one bookmark that Channel.GetBookmarksAsync builds; the setters are internal,
 * so outside the assembly it is read through IBookmark.
 */
using System;
using Vms.Common;

namespace Vms.Client
{
    internal class Bookmark : IBookmark
    {
        public int Id { get; internal set; }

        public IChannel Channel { get; internal set; }

        public string Title { get; internal set; }

        public DateTime From { get; internal set; }

        public DateTime To { get; internal set; }

        public BookmarkSeverity Severity { get; internal set; }

        public Bookmark()
        {
        }

    }//ClassEnd

}//NamespaceEnd
