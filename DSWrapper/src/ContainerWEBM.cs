/*
 * Describes WebM output. ConfigureContainer pairs a VP8 video encoder and a Vorbis audio encoder
 * with the muxer that m_muxMode selects, and GetSubtype reports the WebM subtype. The WEBM and
 * WEBM_TS factories differ only in the mux mode they pass.
 */
using System;

namespace DSWrapper
{
    /// <summary>
    /// WebM container; the mux mode selects the Matroska or WebM muxer.
    /// </summary>
    internal class ContainerWEBM : ContainerType
    {
        protected UInt32 m_audBitrate;
        protected WebmMuxMode m_muxMode;

        internal ContainerWEBM(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate, WebmMuxMode muxMode)
            : base(width, height, bitrateMode, vidBitrate, percentQuality, fps, intSubtitles, intSubtitlesPath, keepAspectRatio)
        {
            m_audBitrate = audBitrate;
            m_muxMode = muxMode;
        }

        internal override unsafe Int32 ConfigureContainer(IGraphBuilder* graphBuilder, IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin)
        {
            // Any mode other than WebmMuxer picks the Matroska muxer. Only the audio encoder gets
            // a setting, the bitrate; the video and muxer lists are empty.
            return ConfigureFilters(graphBuilder, Native.CLSID_VP8Encoder, Native.CLSID_VorbisEncoder,
                m_muxMode == WebmMuxMode.WebmMuxer ? Native.CLSID_WebmMuxer : Native.CLSID_MatroskaMuxer,
                videoPin, audioPin, subtitlePin, writerPin, [], ["Bitrate", m_audBitrate], []);
        }

        /// <summary>
        /// The subtype is WebM for both mux modes.
        /// </summary>
        internal override unsafe _GUID* GetSubtype(_GUID* pGUID)
        {
            *pGUID = Native.MEDIASUBTYPE_WebM;
            return pGUID;
        }
    }
}
