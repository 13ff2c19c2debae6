/*
 * Option values for containers and encoders. Each enum starts at 0 and counts up in declaration
 * order, so Layer3 is 2 and WVC1 is 3. Container alone is internal.
 */
using System;

namespace DSWrapper
{
    public enum BitrateMode
    {
        CBR = 0,
        VBR
    }

    public enum ScanType
    {
        Interlaced = 0,
        Progressive
    }

    public enum MpaLayer
    {
        Layer1 = 0,
        Layer2,
        Layer3
    }

    internal enum Container
    {
        AVI = 0,
        MP4,
        FLV,
        MPEG1,
        MPEG2,
        MPEG4AAC
    }

    public enum WebmMuxMode
    {
        MatroskaMuxer = 0,
        WebmMuxer
    }

    public enum WMVideoSubtype
    {
        WMV1 = 0,
        WMV2,
        WMV3,
        WVC1
    }

    public enum PinMediaType
    {
        Video = 0,
        Audio,
        Subtitle
    }
}
