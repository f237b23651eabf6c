/*
 * Single stream kinds; several take their value from the matching Streams flag, so a cast between
 * the two enums keeps the bit.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public enum StreamType : int
    {
        Invalid = 0

        , MainStream = (int)Streams.Primary

        , SubStream = (int)Streams.Substream

        , Edge = (int)Streams.Edge

        , Reserved1 = 0x0008

        , Reserved2 = 0x0010

        , Motion = (int)Streams.Motion

        , Audio = (int)Streams.Audio

        , VCA = 0x0100

        , EdgeAudio = 0x0200
        
        , ExternalData = 0x0400

    } // StreamType
}
