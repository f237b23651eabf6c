/*
 * Bit flags for the pan, tilt, zoom, focus, iris, preset and tour controls a channel reports;
 * combine them with bitwise OR.
 */
using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    [Flags]
    public enum PtzCapabilities : int
    {
        Determined = 0x0002
        , PanTilt = 0x0004
        , Zoom = 0x0008
        , Focus = 0x0010
        , AutoFocus = 0x0020
        , Iris = 0x0040
        , AutoIris = 0x0080
        , PresetOverWrite = 0x0100
        , PresetAdd = 0x0200
        , PresetRemove = 0x0400
        , PresetActivate = 0x0800
        , ManageTours = 0x1000
        , ControlTours = 0x2000

    }

}
