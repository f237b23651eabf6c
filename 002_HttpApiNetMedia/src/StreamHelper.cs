namespace HttpApiNetMedia
{
    using HttpApiNetWrapper.HttpApiObjects;

    public class StreamHelper
    {
        public static FFmpegDecoder InitializeDecoder(FFmpegDecoder decoder, Header2 h2)
        {
            // Only these four codecs are mapped to a decoder; any other value throws before Init
            // is called.
            switch (h2.Codec) {
                case SampleCodec.H264:
                    // Each codec is passed to the decoder's Init as a fixed unsigned numeric
                    // identifier.
                    decoder.Init(2u);
                    break;

                case SampleCodec.H265:
                    decoder.Init(7u);
                    break;

                case SampleCodec.JPEG:
                    decoder.Init(5u);
                    break;

                case SampleCodec.MPEG4:
                    decoder.Init(1u);
                    break;

                default:
                    throw new System.NotImplementedException("StreamHelper");
            }
            return decoder;
        }
    }
}
