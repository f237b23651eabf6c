namespace HttpApiNetMedia
{
    using System;

    /// <summary> Holds the VideoStopped event metadata </summary>
    public class VideoStoppedEventArgs
        : EventArgs
    {
    }
}
