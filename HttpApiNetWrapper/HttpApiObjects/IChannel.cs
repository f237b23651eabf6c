using System.Collections.Generic;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// General superior interface to device channels. Archive or streamer public API for all types of video-sources recognized by the server
    /// </summary>
    public interface IChannel : IResource
    {
        /// <summary>
        /// This string identity is kept alongside the integer Id inherited from IResource.
        /// </summary>
        string Guid { get; }

        string Title { get; }

        /// <summary>
        /// This holds the integer Id of the server that owns the channel.
        /// </summary>
        int Server { get; }

        /// <summary>
        /// Check these flags before using the presets or tours below.
        /// </summary>
        PtzCapabilities PtzCapabilities { get; }

        IEnumerable<PtzPreset> PtzPresets { get; }

        IEnumerable<PtzTour> PtzTours { get; }

        /// <summary>
        /// These are server Ids, and ArchiveServerStreams gives the per-stream detail.
        /// </summary>
        IEnumerable<int> ArchiveServers { get; }

        IEnumerable<ArchiveServerStream> ArchiveServerStreams { get; }

        ChannelStatus Status { get; }
    }

}
