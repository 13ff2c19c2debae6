using System;

namespace DSWrapper
{
    /// <summary>
    /// Shared container for AVI, MP4, FLV, the audio-only outputs and the MPEG fallbacks. The
    /// container tag and the streamable flag tell them apart.
    /// </summary>
    internal class ContainerHMC : ContainerType
    {
        protected Boolean m_streamable;
        protected UInt32 m_audBitrate;
        protected ScanType m_scanType;
        protected Container m_container;

        internal ContainerHMC(Container container,Boolean streamable, UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
            : base(width, height, bitrateMode, vidBitrate, percentQuality, fps, intSubtitles, intSubtitlesPath, keepAspectRatio)
        {
            m_streamable = streamable;
            m_audBitrate = audBitrate;
            m_scanType = scanType;
            m_container = container;
        }
    }
}
