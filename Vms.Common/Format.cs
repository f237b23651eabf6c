/*
 * Pixel formats; Yv12 is pinned to 4, so no member has value 3.
 */
namespace Vms.Common {
    public enum Format {
        Invalid,
        Yuv420,
        Yuv422,
        Yv12 = 4,
        /// <summary>
        /// Counting resumes after Yv12: Rgb24 is 5, Rgba 6, Bgr24 7, Bgra 8.
        /// </summary>
        Rgb24,
        Rgba,
        Bgr24,
        Bgra
    }
}
