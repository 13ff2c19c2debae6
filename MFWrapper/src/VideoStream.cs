/*
 * Holds one video stream's format, either chosen by a caller as the encoding target or filled in
 * from a source stream. The public constructor translates the VideoFormat and InterlaceMode enums
 * into a Media Foundation subtype GUID and interlace number. The Interlace property maps that
 * number back to the enum. The aspect ratio is always 1:1 here.
 */
namespace MFWrapper
{
    using System;
    
    public enum VideoFormat
    {
        H264 = 0,
        WMV1,
        WMV2,
        WMV3,
        WVC1
    }

    public enum InterlaceMode
    {
        Unknown = 0,
        Progressive,
        FieldInterleavedUpperFirst,
        FieldInterleavedLowerFirst,
        FieldSingleUpper,
        FieldSingleLower,
        MixedInterlaceOrProgressive
    }

    /// <summary>
    /// Video stream info and encoding parameters
    /// </summary>
    public class VideoStream
    {
        private Guid m_subtype;

        private uint m_width;
        private uint m_height;

        private uint m_numerator;
        private uint m_denominator;

        private uint m_aspectX;
        private uint m_aspectY;

        private uint m_interlace = 0;

        private uint m_bitrate;

        public VideoStream(VideoFormat subtype, uint width, uint height, uint numerator, uint denominator, InterlaceMode interlace, uint bitrate)
        {
            m_width = width;
            m_height = height;

            m_numerator = numerator;
            m_denominator = denominator;

            m_aspectX = 1;
            m_aspectY = 1;

            m_bitrate = bitrate;

            // A VideoFormat value outside the five listed ones leaves m_subtype at its default.
            switch (subtype)
            {
                case VideoFormat.H264: m_subtype = Native.FromGUID(Native.MFVideoFormat_H264); break;
                case VideoFormat.WMV1: m_subtype = Native.FromGUID(Native.MFVideoFormat_WMV1); break;
                case VideoFormat.WMV2: m_subtype = Native.FromGUID(Native.MFVideoFormat_WMV2); break;
                case VideoFormat.WMV3: m_subtype = Native.FromGUID(Native.MFVideoFormat_WMV3); break;
                case VideoFormat.WVC1: m_subtype = Native.FromGUID(Native.MFVideoFormat_WVC1); break;
            }

            switch (interlace)
            {
                case InterlaceMode.Progressive: m_interlace = 2; break; // MFVideoInterlace_Progressive
                case InterlaceMode.FieldInterleavedUpperFirst: m_interlace = 3; break; // MFVideoInterlace_FieldInterleavedUpperFirst
                case InterlaceMode.FieldInterleavedLowerFirst: m_interlace = 4; break; // MFVideoInterlace_FieldInterleavedLowerFirst
                case InterlaceMode.FieldSingleUpper: m_interlace = 5; break; // MFVideoInterlace_FieldSingleUpper
                case InterlaceMode.FieldSingleLower: m_interlace = 6; break; // MFVideoInterlace_FieldSingleLower
                case InterlaceMode.MixedInterlaceOrProgressive: m_interlace = 7; break; // MFVideoInterlace_MixedInterlaceOrProgressive
                // Unknown and any unlisted mode become 2, so passing InterlaceMode.Unknown reads
                // back as Progressive.
                default: m_interlace = 2; break;
            }
        }

        /// <summary>
        /// A source's values, with its subtype and Media Foundation interlace number.
        /// </summary>
        internal VideoStream(Guid subtype, uint width, uint height, uint numerator, uint denominator, uint interlace, uint bitrate)
            : this(VideoFormat.H264, width, height, numerator, denominator, InterlaceMode.Unknown, bitrate)
        {
            // The chained constructor's placeholder H264 and Unknown are overwritten here, so a
            // source's subtype and raw interlace number are kept even when the enums have no
            // member for them.
            m_subtype = subtype;
            m_interlace = interlace;
        }

        public Guid Subtype { get { return m_subtype; } }
        
        public uint Width { get { return m_width; } }
        public uint Height { get { return m_height; } }

        public uint Numerator { get { return m_numerator; } }
        public uint Denominator { get { return m_denominator; } }

        public uint AspectX { get { return m_aspectX; } }
        public uint AspectY { get { return m_aspectY; } }
        
        public InterlaceMode Interlace 
        {
            get 
            {
                switch (m_interlace)
                {
                    case 2: return InterlaceMode.Progressive;
                    case 3: return InterlaceMode.FieldInterleavedUpperFirst;
                    case 4: return InterlaceMode.FieldInterleavedLowerFirst;
                    case 5: return InterlaceMode.FieldSingleUpper;
                    case 6: return InterlaceMode.FieldSingleLower;
                    case 7: return InterlaceMode.MixedInterlaceOrProgressive;
                    // Any number outside 2 to 7, such as a raw source value of 0, reads as
                    // Unknown.
                    default: return InterlaceMode.Unknown;
                }
            }
        }

        public uint Bitrate { get { return m_bitrate; } }

        /// <summary>
        /// The frame rate is numerator over denominator in double arithmetic, so 30000/1001 prints
        /// as 29.97 and 25/1 as 25; a zero denominator does not throw.
        /// </summary>
        public override string ToString() { return string.Format("{0}x{1} - {2:#.##} fps - {3} bps - {4} - {5}", m_width, m_height,
            (double)m_numerator / m_denominator, m_bitrate,
            Interlace, m_subtype
            ); }

        /// <summary>
        /// Exposes the raw Media Foundation number rather than the enum, so values that Interlace
        /// reports as Unknown pass through unchanged.
        /// </summary>
        internal uint InterlaceInternal { get { return m_interlace; } }
    }
}
