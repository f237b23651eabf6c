namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Version 0.9.0.2
    /// </summary>
    public enum StreamImageType : int
    {
        /// <summary>
        /// Apart from None and Auto, each value is a FourCC code. The values are not contiguous, so
        /// never step through them by incrementing.
        /// </summary>
        None = 0

        , Auto = 1

        /// <summary>
        /// Planar YUV 4:2:0 format, full frame size * 1,5 (YUV).
        /// </summary>
        , YV12 = 0x32315659

        /// <summary>
        /// 4:2:2 YCbCr format, full frame size * 2, for 1 pixel 2 bytes (YCbYCr).
        /// </summary>
        , YUY2 = 0x32595559

        /// <summary>
        /// Full frame size * 4.
        /// </summary>
        , BRGA = 0x41475242

        /// <summary>
        /// ABR H264 High Profile
        /// </summary>
        , LXH4 = 0x3448584C
        /// <summary>
        /// ABR H264 Constrained Base Profile
        /// </summary>
        , LXH3 = 0x3348584C
        /// <summary>
        /// ABR MPEG4
        /// </summary>
        , LXM4 = 0x344D584C
        /// <summary>
        /// ABR M-JPEG
        /// </summary>
        , LXM2 = 0x324D584C
        /// <summary>
        /// Lunch JPEG
        /// </summary>
        , LJPG = 0x504A584C
        /// <summary>
        /// Lunch Any Stream
        /// </summary>
        , JPEG = 0x4745504A
        /// <summary>
        /// ABR Mixed
        /// </summary>
        , LXMX = 0x584D584C

        /// <summary>
        /// RGB packet not supported
        /// </summary>
        , RGB24 = 0x20424752
        /// <summary>
        /// RGB packet not supported
        /// </summary>
        , BGR24 = 0x20524742

        /// <summary>
        /// ABR Exact H264//
        /// </summary>
        , LXH5 = 0x3548584C
        /// <summary>
        /// ABR VP8
        /// </summary>
        , VP8 = 0x30385056
        /// <summary>
        /// ABR VP9
        /// </summary>
        ,LXV8 = 0x3856584C

    } // StreamImageType
}
