/*
 * Event argument types for a stream: an error state picked from a code string, a VCA text payload,
 * and a decoded video frame with its size, time, buffer and format.
 */
using System;

namespace HttpApiNetMedia {
public class DecodingErrorOccuredEventArgs {}
public class StreamErrorOccuredEventArgs {
    private readonly StreamError Error;

    public StreamErrorOccuredEventArgs(string code) {
        // Codes match only these exact strings; any other text, including different letter case,
        // maps to Unknown.
        switch (code) {
        case "0x81450001":
            Error = StreamError.General;
            break;

        case "0x81450002":
            Error = StreamError.NoArchive;
            break;

        default:
            Error = StreamError.Unknown;
            break;
        }
    }
}

public class RawVcaSampleObtainedEventArgs : EventArgs {
    public string Data;
}

public class VideoSampleConvertedEventArgs : EventArgs {
    public int Width;
    public int Height;
    public long Time;
    /// <summary>
    /// The play loop in LiveStream passes the one rented buffer it reuses for every frame, so its
    /// contents change once the handler returns.
    /// </summary>
    public BufferPointer Sample;

    public DecodedFormatType Format;

    public VideoSampleConvertedEventArgs() {
    }

    public VideoSampleConvertedEventArgs(int width, int height, long time, BufferPointer sample,
        DecodedFormatType format) {
        Width = width;
        Height = height;
        Time = time;
        Sample = sample;
        Format = format;
    }
}
}
