using System.Runtime.InteropServices;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Stream packet header v.1 
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Header1
    {
        /// <summary>
        /// Packet type
        /// </summary>
        public SampleType Type;

        /// <summary>
        /// Size, in bytes, of total packet size including header size
        /// </summary>
        public uint TotalSize;
        
    } // Header1
}
