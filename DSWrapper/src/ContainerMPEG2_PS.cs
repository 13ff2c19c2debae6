/*
 * Describes MPEG-2 program-stream output. The constructor adds the scan type, MPEG audio layer and
 * audio bitrate to the shared settings. ConfigureContainer hands them to ConfigureFilters together
 * with the MPEG-2 encoder and muxer classes, and GetSubtype reports the program-stream subtype.
 * ContainerType.MPEG2_PS creates this class only when IsMPEG2Installed is true.
 */
using System;

namespace DSWrapper
{
    /// <summary>
    /// MPEG-2 program-stream container; it adds the scan type, MPEG audio layer and audio bitrate.
    /// </summary>
    internal class ContainerMPEG2_PS : ContainerType
    {
        protected ScanType m_scanType;
        protected MpaLayer m_mpaLayer;
        protected UInt32 m_audBitrate;

        internal ContainerMPEG2_PS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, MpaLayer mpaLayer, UInt32 audBitrate)
            : base(width, height, bitrateMode, vidBitrate, percentQuality, fps, intSubtitles, intSubtitlesPath, keepAspectRatio)
        {
            m_scanType = scanType;
            m_mpaLayer = mpaLayer;
            m_audBitrate = audBitrate;
        }

        internal override unsafe Int32 ConfigureContainer(IGraphBuilder* graphBuilder, IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin)
        {
            // The scan type is listed with the video encoder's settings, and the bitrate and layer
            // with the audio encoder's, in the same order as the three class IDs. The muxer gets
            // an empty list.
            return ConfigureFilters(graphBuilder, Native.CLSID_MPEG2VideoEncoder, Native.CLSID_MPEG2AudioEncoder, Native.CLSID_MPEG2Muxer,
                videoPin, audioPin, subtitlePin, writerPin, ["ScanType", m_scanType], ["Bitrate", m_audBitrate, "MpaLayer", m_mpaLayer], []);
        }

        internal override unsafe _GUID* GetSubtype(_GUID* pGUID)
        {
            *pGUID = Native.MEDIASUBTYPE_MPEG2_PROGRAM;
            return pGUID;
        }
    }
}
