/*
 * Argument and result types filled by the client when it raises events or reports outcomes. Every
 * setter except the one on DownloadExportResult is internal, so code outside the assembly can only
 * read those values.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using HttpApiNetWrapper;
using Vms.Common;

namespace Vms.Client
{
    public class ChannelsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// VmsClient passes its own channel map here, not a copy. The dictionary therefore keeps
        /// changing on the dispatcher after the event is raised, as channels are added or removed.
        /// </summary>
        public Dictionary<int, IChannel> Values { get; internal set; } 
    }

    public class ExportStatusObtainedEventArgs
    {
        public string SessionId { get; internal set; }

        public float Progress { get; internal set; }
        public bool WorkStarted { get; internal set; }
        public bool Generated { get; internal set; }
        public bool Expired { get; internal set; }
        public int Downloading { get; internal set; }
        public DateTime StartTime { get; internal set; }
        public DateTime EndTime { get; internal set; }
        public DateTime NextTime { get; internal set; }
        public DateTime RequestedStartTime { get; internal set; }
        public DateTime RequestedEndTime { get; internal set; }
        public string FileExtension { get; internal set; }
        public string Title { get; internal set; }
    }

    public class NotificationConnectedEventArgs : EventArgs
    {
        public string Location { get; internal set; }
    }

    public class NotificationDisconnectedEventArgs : EventArgs
    {
        public bool ConnectionAborted { get; internal set; }
        public Vms.Common.DisconnectReason Reason { get; internal set; }
    }

    public class UserButtonsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// This is also the client's live button map; when raised by Terminate, it is the map
        /// already emptied.
        /// </summary>
        public Dictionary<int, IUserButton> Values { get; internal set; } 
    }
    

    public class VideoSourceStateUpdatedEventArgs : EventArgs
    {
        public SourceType Type { get; internal set; }

        public DateTime Time { get; internal set; }

        public IEnumerable<Vms.Common.Range> Boundaries { get; internal set; }
    }


    public class DownloadExportResult
    {
        /// <summary>
        /// The only settable member outside the assembly; its setter is public.
        /// </summary>
        public bool IsSuccess { get; set; }
    }

}
