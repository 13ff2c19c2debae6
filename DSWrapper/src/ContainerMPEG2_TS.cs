/*
 * The constructor passes all twelve settings unchanged to ContainerMPEG2_PS. GetSubtype writes the
 * transport-stream subtype into the caller's GUID and returns the same pointer, so
 * ConfigureFilters can read it inside the muxer's settings list.
 */
using System;

namespace DSWrapper
{
    /// <summary>
    /// MPEG-2 transport stream; only its subtype differs from the program stream.
    /// </summary>
    internal class ContainerMPEG2_TS : ContainerMPEG2_PS
    {
        internal ContainerMPEG2_TS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, MpaLayer mpaLayer, UInt32 audBitrate)
            : base(width, height, bitrateMode, vidBitrate, percentQuality, fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, mpaLayer, audBitrate)
        {
        }

        internal override unsafe _GUID* GetSubtype(_GUID* pGUID)
        {
            *pGUID = Native.MEDIASUBTYPE_MPEG2_TRANSPORT;
            return pGUID;
        }
    }
}
