using System.Runtime.InteropServices;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Stream packet header v.2 
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Header2
    {
        /// <summary>
        /// Stream packet header v.1
        /// </summary>
        public Header1 Header;

        /// <summary>
        /// Time in DateTime format - ToFileTimeUTC()
        /// </summary>
        public long Time;

        /// <summary>
        /// Specific bit mask
        /// </summary>
        public SampleFlags Flags;

        /// <summary>
        /// For image actual width
        /// </summary>
        public uint Width;

        /// <summary>
        /// For image actual height
        /// </summary>
        public uint Height;

        /// <summary>
        /// Codec's FourCC code to indicate the type of format. Used for images only...
        /// </summary>
        public SampleCodec Codec;

        /// <summary>
        /// Size, in bytes, of packet variable data
        /// </summary>
        public uint DataSize;
    } // Header2
}
