/*
 * Initializes a caller-supplied decoder for the codec named in a sample header and hands the same
 * decoder back, so a call can initialize and use it in one expression.
 */
namespace HttpApiNetMedia
{
    using HttpApiNetWrapper.HttpApiObjects;

    public class StreamHelper
    {
        /// <summary>
        /// The decoder passed in is the one initialized and returned, and h2 must be non-null
        /// because its Codec is read first.
        /// </summary>
        public static FFmpegDecoder InitializeDecoder(FFmpegDecoder decoder, Header2 h2)
        {
            // Only these four codecs are mapped to a decoder; any other value throws before Init
            // is called.
            switch (h2.Codec) {
                case SampleCodec.H264:
                    decoder.Init((uint)DecoderMediaType.H264);
                    break;

                case SampleCodec.H265:
                    decoder.Init((uint)DecoderMediaType.H265);
                    break;

                case SampleCodec.JPEG:
                    decoder.Init((uint)DecoderMediaType.Jpeg);
                    break;

                case SampleCodec.MPEG4:
                    decoder.Init((uint)DecoderMediaType.Mpeg4);
                    break;

                default:
                    throw new System.NotImplementedException("StreamHelper");
            }
            return decoder;
        }
    }
}
