using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Represent server logical device. Base interface for IServer and IChannel
    /// </summary>
    public interface IResource
    {
        /// <summary>
        /// The Id has a setter, so implementations can assign it after construction.
        /// </summary>
        int Id { get; set; }

        Guid Owner { get; set; }
    }

}
