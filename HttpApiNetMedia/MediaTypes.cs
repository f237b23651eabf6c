/*
 * Defines the decoded pixel layouts, the subset usable as output formats, and the compressed input
 * types.
 */
namespace HttpApiNetMedia
{
    public enum DecodedFormatType
    {
        Invalid,
        Yuv420,
        Yuv422,
        Yuv444,
        Yv12,
        Rgb24,
        Rgba,
        Bgr24,
        Bgra,
    }

    public enum OutputColorFormat
    {
        /// <summary>
        /// Each value takes its number from DecodedFormatType, so the two types cast to each other
        /// directly.
        /// </summary>
        RGB24 = (int)DecodedFormatType.Rgb24,
        BGR24 = (int)DecodedFormatType.Bgr24,
        BGRA = (int)DecodedFormatType.Bgra,
        YUV420 = (int)DecodedFormatType.Yuv420
    }

    public enum DecoderMediaType
    {
        Invalid,
        Mpeg4,
        H264,
        H263,
        Mpeg2,
        Jpeg,
        Mxpeg,
        H265,
        Vp8
    }
}
