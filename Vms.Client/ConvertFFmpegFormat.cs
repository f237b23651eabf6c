/*
 * Maps each of the six decoded pixel formats from the media library to the public Format value of
 * the same name. MediaDataEventArgs calls it when wrapping a converted video sample, so any other
 * format throws VmsClientCriticalException while the event arguments are being built.
 */
using HttpApiNetMedia;
using Vms.Common;

namespace Vms.Client
{
    internal static class ConvertFFmpegFormat
    {
        internal static Vms.Common.Format Convert(DecodedFormatType @enum)
        {
            switch (@enum)
            {
                case DecodedFormatType.Yuv420:
                    return Vms.Common.Format.Yuv420;
                case DecodedFormatType.Yv12:
                    return Vms.Common.Format.Yv12;
                case DecodedFormatType.Bgra:
                    return Vms.Common.Format.Bgra;
                case DecodedFormatType.Bgr24:
                    return Vms.Common.Format.Bgr24;
                case DecodedFormatType.Rgba:
                    return Vms.Common.Format.Rgba;
                case DecodedFormatType.Rgb24:
                    return Vms.Common.Format.Rgb24;
                default:
                    {
                        throw new VmsClientCriticalException(string.Format("Unknown {0}", @enum));
                    }
            }
        }
    }//ClassEnd

}//NamespaceEnd
