/*
 * Describes WMV output. ConfigureContainer hands the Windows Media video and audio encoders and
 * the ASF muxer to ConfigureFilters, and GetSubtype reports the ASF subtype. The zero-value checks
 * live in the ContainerType.WMV factory, not here.
 */
using System;

namespace DSWrapper
{
    /// <summary>
    /// WMV container; it adds the video subtype and audio bitrate.
    /// </summary>
    internal class ContainerWMV : ContainerType
    {
        protected UInt32 m_audBitrate;
        protected WMVideoSubtype m_videoSubtype;

        /// <summary>
        /// This constructor takes no bitrate mode or aspect flag, so the base always gets CBR and
        /// keepAspectRatio false.
        /// </summary>
        internal ContainerWMV(UInt32 width, UInt32 height, WMVideoSubtype videoSubtype, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, UInt32 audBitrate)
            : base(width, height, BitrateMode.CBR, vidBitrate, percentQuality, fps, intSubtitles, intSubtitlesPath, false)
        {
            m_audBitrate = audBitrate;
            m_videoSubtype = videoSubtype;
        }

        internal override unsafe Int32 ConfigureContainer(IGraphBuilder* graphBuilder, IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin)
        {
            // The chosen video subtype goes to the video encoder under the name "Subtype". The
            // muxer gets no settings.
            return ConfigureFilters(graphBuilder, Native.CLSID_WMVideoEncoder, Native.CLSID_WMAudioEncoder, Native.CLSID_ASFMuxer,
                videoPin, audioPin, subtitlePin, writerPin, ["Subtype", m_videoSubtype], ["Bitrate", m_audBitrate], []);
        }

        internal override unsafe _GUID* GetSubtype(_GUID* pGUID)
        {
            *pGUID = Native.MEDIASUBTYPE_Asf;
            return pGUID;
        }
    }
}
