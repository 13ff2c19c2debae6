/*
 * Describes the outputs that share one set of HMC video encoder, audio encoder and muxer filters.
 * These are AVI, MP4, FLV, the audio-only outputs, and the MPEG1 and MPEG2 fallbacks that
 * ContainerType builds when IsMPEG2Installed is false. The Container value chosen by a factory
 * drives both methods: it decides whether ConfigureContainer wires the video pin and which media
 * subtype GetSubtype reports. Scan type, audio bitrate and the streamable flag are kept here
 * because the base class does not hold them.
 */
using System;

namespace DSWrapper
{
    internal class ContainerHMC : ContainerType
    {
        /// <summary>
        /// True for the _TS factories and for both MPEG2 fallbacks; sent on as the "Streamable"
        /// setting.
        /// </summary>
        protected Boolean m_streamable;
        protected UInt32 m_audBitrate;
        protected ScanType m_scanType;
        /// <summary>
        /// Read by both methods and set only in the constructor.
        /// </summary>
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

        /// <summary>
        /// The audio-only outputs take no video.
        /// </summary>
        internal override unsafe Int32 ConfigureContainer(IGraphBuilder* graphBuilder, IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin)
        {
            // Every container other than MPEG4AAC passes its video pin through unchanged. The
            // trailing arrays are name/value pairs, and the scan type is the factory's choice:
            // Progressive for MP4 and FLV, Interlaced for the audio-only outputs.
            return ConfigureFilters(graphBuilder, Native.CLSID_HMCVideoEncoder, Native.CLSID_HMCAudioEncoder, Native.CLSID_HMCMuxer,
                m_container == Container.MPEG4AAC ? null : videoPin, audioPin, subtitlePin, writerPin,
                ["ScanType", m_scanType], ["Bitrate", m_audBitrate], ["Streamable", m_streamable]);
        }

        /// <summary>
        /// Only MPEG2_TS's fallback uses the MPEG2 tag, so it gives a transport stream.
        /// </summary>
        internal override unsafe _GUID* GetSubtype(_GUID* pGUID)
        {
            // MPEG4AAC has no case of its own and falls to default, so MP3 and MP3_TS report the
            // ADTS AAC subtype. The MPEG2_PS fallback, built with MPEG1, reports an MPEG1 system
            // stream.
            switch (m_container)
            {
                case Container.AVI: *pGUID = Native.MEDIASUBTYPE_Avi; break;
                case Container.MP4: *pGUID = Native.MEDIASUBTYPE_MP4; break;
                case Container.FLV: *pGUID = Native.MEDIASUBTYPE_FLV; break;
                case Container.MPEG1: *pGUID = Native.MEDIASUBTYPE_MPEG1System; break;
                case Container.MPEG2: *pGUID = Native.MEDIASUBTYPE_MPEG2_TRANSPORT; break;
                default: *pGUID = Native.MEDIASUBTYPE_MPEG_ADTS_AAC; break;
            }
            return pGUID;
        }
    }
}
