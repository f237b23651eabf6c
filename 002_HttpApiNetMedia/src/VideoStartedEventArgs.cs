namespace HttpApiNetMedia
{
    using System;

    /// <summary> Holds the *ValueOrRecordId*Started event metadata </summary>
    public class VideoStartedEventArgs
        : EventArgs
    {
    }
}
