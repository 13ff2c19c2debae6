/*
 * Abstract description of an output format. The base stores size, frame rate, bitrate mode,
 * bitrate, quality, subtitle and aspect settings, and subclasses turn them into filters through
 * ConfigureContainer and into a media subtype through GetSubtype. Callers get instances only from
 * the static factories, which pick the subclass. The MPEG2 factories fall back to ContainerHMC
 * when IsMPEG2Installed is false, and the WEBM pair differ only in mux mode. Only WMV checks its
 * arguments; the other factories pass zero sizes or bitrates on as given.
 */
using System;

namespace DSWrapper
{
    public abstract partial class ContainerType
    {
        protected UInt32 m_fps;
        protected UInt32 m_width;
        protected UInt32 m_height;
        protected UInt32 m_vidBitrate;
        protected UInt32 m_percentQuality;
        protected BitrateMode m_bitrateMode;
        protected Boolean m_intSubtitles;
        protected String m_intSubtitlesPath;
        protected Boolean m_keepAspectRatio;

        /// <summary>
        /// ContainerHMC drops videoPin for audio-only outputs before building its filters, and
        /// returns the status code that building produces.
        /// </summary>
        internal abstract unsafe Int32 ConfigureContainer(IGraphBuilder* graphBuilder, IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin);

        /// <summary>
        /// Implementations write the subtype into *pGUID and return the same pointer, as
        /// ContainerHMC does, so the result can be used inline.
        /// </summary>
        internal abstract unsafe _GUID* GetSubtype(_GUID* pGUID);

        #region Static factory methods

        public static ContainerType MPEG2_PS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, MpaLayer mpaLayer, UInt32 audBitrate)
        {
            // Without MPEG2 support the program stream becomes a streamable ContainerHMC with
            // Container.MPEG1, so the caller gets an MPEG1 system stream and mpaLayer is dropped.
            if (IsMPEG2Installed())
                return new ContainerMPEG2_PS(width, height, bitrateMode, vidBitrate, percentQuality,
                    fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, mpaLayer, audBitrate);
            else
                return new ContainerHMC(Container.MPEG1, true, width, height, bitrateMode, vidBitrate, percentQuality, 
                    fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }

        public static ContainerType MPEG2_TS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, MpaLayer mpaLayer, UInt32 audBitrate)
        {
            // This fallback is also streamable but uses Container.MPEG2. As with MPEG2_PS,
            // mpaLayer only reaches the MPEG2 class.
            if (IsMPEG2Installed())
                return new ContainerMPEG2_TS(width, height, bitrateMode, vidBitrate, percentQuality,
                    fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, mpaLayer, audBitrate);
            else
                return new ContainerHMC (Container.MPEG2, true, width, height, bitrateMode, vidBitrate, percentQuality, 
                    fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }


        public static ContainerType WEBM(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            // WEBM and WEBM_TS build the same class and differ only in the WebmMuxMode passed
            // last: MatroskaMuxer here, WebmMuxer below.
            return new ContainerWEBM(width, height, bitrateMode, vidBitrate, percentQuality,
                fps, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate, WebmMuxMode.MatroskaMuxer);
        }


        public static ContainerType WEBM_TS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            return new ContainerWEBM(width, height, bitrateMode, vidBitrate, percentQuality,
                fps, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate, WebmMuxMode.WebmMuxer);
        }

        /// <summary>
        /// Width and height are checked first, through the else branch, then video bitrate, fps and
        /// audio bitrate in that order. So a call with height 0 and bitrate 0 reports the
        /// resolution error. percentQuality is not checked, and a video subtype takes the place of
        /// bitrate mode; there is no aspect flag.
        /// </summary>
        public static ContainerType WMV(UInt32 width, UInt32 height, WMVideoSubtype videoSubtype, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, UInt32 audBitrate)
        {
            if (width != 0 && height != 0)
            {
                if (vidBitrate == 0)
                    throw new DSException("WMV - video bitrate must be specified", 0);

                if (fps == 0)
                    throw new DSException("WMV - FPS must be specified", 0);

                if (audBitrate == 0)
                    throw new DSException("WMV - audio bitrate must be specified", 0);

                return new ContainerWMV(width, height, videoSubtype, vidBitrate, percentQuality, fps, intSubtitles, intSubtitlesPath, audBitrate);
            }
            else
                throw new DSException("WMV - video resolution must be specified", 0);
        }


        public static ContainerType AVI(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, ScanType scanType, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            // Unlike MP4 and FLV, AVI keeps the caller's scan type; it is never streamable.
            return new ContainerHMC(Container.AVI, false, width, height, bitrateMode, vidBitrate, percentQuality,
               fps, scanType, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }

        public static ContainerType MP4(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            // Scan type is forced to Progressive whatever the caller wants.
            return new ContainerHMC(Container.MP4, false, width, height, bitrateMode, vidBitrate, percentQuality,
               fps, ScanType.Progressive, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }


        public static ContainerType MP3(BitrateMode bitrateMode, UInt32 audBitrate, UInt32 percentQuality)
        {
            // Audio-only: size, video bitrate and fps are zero and subtitles are off, and
            // Container.MPEG4AAC makes ContainerHMC pass no video pin. bitrateMode and
            // percentQuality still reach the base.
            return new ContainerHMC(Container.MPEG4AAC, false, 0, 0, bitrateMode, 0, percentQuality,
               0, ScanType.Interlaced, false, null, false, audBitrate);
        }

        public static ContainerType MP3_TS(BitrateMode bitrateMode, UInt32 audBitrate, UInt32 percentQuality)
        {
            // Same as MP3 but with the streamable flag set.
            return new ContainerHMC(Container.MPEG4AAC, true, 0, 0, bitrateMode, 0, percentQuality,
               0, ScanType.Interlaced, false, null, false, audBitrate);
        }

        public static ContainerType FLV(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            // FLV and FLV_TS differ only in the streamable flag; both force progressive scan.
            return new ContainerHMC(Container.FLV, false, width, height, bitrateMode, vidBitrate, percentQuality,
               fps, ScanType.Progressive, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }

        public static ContainerType FLV_TS(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio, UInt32 audBitrate)
        {
            return new ContainerHMC (Container.FLV, true, width, height, bitrateMode, vidBitrate, percentQuality,
               fps, ScanType.Progressive, intSubtitles, intSubtitlesPath, keepAspectRatio, audBitrate);
        }

        #endregion

        /// <summary>
        /// Internal, so only classes in this assembly derive from it. Values are stored without
        /// checks; the WMV factory is the only one that validates before construction.
        /// </summary>
        internal ContainerType(UInt32 width, UInt32 height, BitrateMode bitrateMode, UInt32 vidBitrate, UInt32 percentQuality,
            UInt32 fps, Boolean intSubtitles, String intSubtitlesPath, Boolean keepAspectRatio)
        {
            m_fps = fps;
            m_width = width;
            m_height = height;
            m_vidBitrate = vidBitrate;
            m_percentQuality = percentQuality;
            m_bitrateMode = bitrateMode;
            m_intSubtitles = intSubtitles;
            m_intSubtitlesPath = intSubtitlesPath; 
            m_keepAspectRatio = keepAspectRatio;
        }
    }
}
