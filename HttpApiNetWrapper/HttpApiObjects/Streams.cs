using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    [Flags]
    public enum Streams : int
    {
        /// <summary>
        /// These are bit flags, so several streams can be requested at once. Events at 0x80 has no
        /// StreamType counterpart.
        /// </summary>
        Primary = 0x0001

        , Substream = 0x0002

        , Edge = 0x0004

        , Motion = 0x0020

        , Audio = 0x0040

        /// <summary>
        /// Canonical events streaming purpose only
        /// </summary>
        , Events = 0x0080

        , VCA = 0x0100

    } // Streams
}
