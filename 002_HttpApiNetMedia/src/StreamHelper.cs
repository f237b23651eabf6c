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
                case SampleCodec.Avc1:
                    // Each codec is passed to the decoder's Init as a fixed unsigned numeric
                    // identifier.
                    decoder.Init(2u);
                    break;

                case SampleCodec.Hev1:
                    decoder.Init(7u);
                    break;

                case SampleCodec.Svac:
                    decoder.Init(5u);
                    break;

                case SampleCodec.Mjpg:
                    decoder.Init(1u);
                    break;

                default:
                    throw new System.NotImplementedException("StreamHelper");
            }
            return decoder;
        }
    }
}
