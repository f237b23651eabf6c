/*
 * Decoder settings: output color format, scale factor and X and Y values, with a shared default of
 * BGRA at scale 1 and X and Y at 0.
 */
namespace HttpApiNetMedia {
public class DecodeOptions {
    public OutputColorFormat Format;
    public double ScaleFactor;
    public uint X;
    public uint Y;

    public static DecodeOptions Default = new DecodeOptions
    {
        Format = OutputColorFormat.BGRA,
        ScaleFactor = 1,
        X = 0,
        Y = 0
    };
}
}
