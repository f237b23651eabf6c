namespace HttpApiNetMedia
{
    using System;

    /// <summary> Holds the VideoStarted event metadata </summary>
    public class VideoStartedEventArgs
        : EventArgs
    {
    }
}
