using HttpApiNetMedia;
using Vms.Common;

namespace Vms.Client
{
    /// <summary>
    /// Maps decoder output formats onto the public Format enum. Every frame passes through here
    /// when its event args are built, so an unmapped decoder format throws a critical exception for
    /// that frame.
    /// </summary>
    internal static class ConvertFFmpegFormat
    {
        internal static Vms.Common.Format Convert(DecodedFormatType @enum)
        {
            switch (@enum)
            {
                case DecodedFormatType.kFormatI420:
                    return Vms.Common.Format.kFormatI420;
                case DecodedFormatType.kFormatYV12:
                    return Vms.Common.Format.kFormatYV12;
                case DecodedFormatType.kFormatBGRA:
                    return Vms.Common.Format.kFormatBGRA;
                case DecodedFormatType.kFormatBGR:
                    return Vms.Common.Format.kFormatBGR;
                case DecodedFormatType.kFormatRGBA:
                    return Vms.Common.Format.kFormatRGBA;
                case DecodedFormatType.kFormatRGB:
                    return Vms.Common.Format.kFormatRGB;
                case DecodedFormatType.kFormatI411:
                    return Vms.Common.Format.kFormatI411;
                case DecodedFormatType.kFormatNV12:
                    return Vms.Common.Format.kFormatNV12;
                default:
                    {
                        // Reached when the decoder emits a format with no public counterpart.
                        throw new VmsClientCriticalException(string.Format("Unknown {0}", @enum));
                    }
            }
        }
    }//ClassEnd

}//NamespaceEnd
