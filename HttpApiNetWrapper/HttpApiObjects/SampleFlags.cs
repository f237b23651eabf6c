/*
 * Bit flags for the Flags field of Header2; bit 1 marks a key frame.
 */
using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    [Flags]
    public enum SampleFlags : uint
    {
        KeyFrame = 0x00000001,

    } // SampleFlags
}
