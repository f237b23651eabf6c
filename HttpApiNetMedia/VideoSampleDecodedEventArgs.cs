namespace HttpApiNetMedia
{
    using System;

    /// <summary> Event's arguments to analyse the sample that was decoded </summary>
    public class VideoSampleDecodedEventArgs
        : EventArgs
    {
    }
}
