/*
 * Codec of an image sample, as carried in the Codec field of Header2; 0 is unsupported.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    public enum SampleCodec : uint
    {
        Unsupported = 0
        , H264 = 1
        , H265 = 2
        , JPEG = 3 //MJpeg for simplicity
        , MPEG4 = 4

    } // SampleCodec
}
