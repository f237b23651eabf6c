namespace HttpApiNetMedia
{
    using System;

    /// <summary> Holds the *ValueOrRecordId*Stopped event metadata </summary>
    public class VideoStoppedEventArgs
        : EventArgs
    {
    }
}
