/*
 * Holds an audio stream's subtype GUID, channel count, sample rate and bitrate. It is either
 * chosen by a caller as an encoding target or filled from a source stream's media type. The public
 * constructor maps the format enum to a Media Foundation GUID, and the internal one takes the GUID
 * as read.
 */
namespace MFWrapper
{
    using System;

    public enum AudioFormat
    {
        AAC = 0,
        WMAudioV8,
        WMAudioV9
    }

    /// <summary>
    /// Audio stream info and encoding parameters
    /// </summary>
    public class AudioStream
    {
        private Guid m_subtype;
        
        private uint m_numChannels;
        private uint m_sampleRate;

        private uint m_bitrate;

        /// <summary>
        /// A value outside the enum leaves the subtype as an empty GUID.
        /// </summary>
        public AudioStream(AudioFormat subtype, uint numChannels, uint sampleRate, uint bitrate)
            : this(Guid.Empty, numChannels, sampleRate, bitrate)
        {
            // Runs after the chained constructor has stored the other three values with an empty
            // subtype, so only the subtype is filled in here.
            switch (subtype)
            {
                case AudioFormat.AAC: m_subtype = Native.FromGUID(Native.MFAudioFormat_AAC); break;
                case AudioFormat.WMAudioV8: m_subtype = Native.FromGUID(Native.MFAudioFormat_WMAudioV8); break;
                case AudioFormat.WMAudioV9: m_subtype = Native.FromGUID(Native.MFAudioFormat_WMAudioV9); break;
            }
        }

        /// <summary>
        /// A source's values, with the subtype it reports.
        /// </summary>
        internal AudioStream(Guid subtype, uint numChannels, uint sampleRate, uint bitrate)
        {
            m_subtype = subtype;
            m_numChannels = numChannels;
            m_sampleRate = sampleRate;
            m_bitrate = bitrate;
        }

        internal Guid Subtype { get { return m_subtype; } }

        public uint Bitrate { get { return m_bitrate; } }
        public uint SampleRate { get { return m_sampleRate; } }
        public uint NumChannels { get { return m_numChannels; } }

        /// <summary>
        /// For example, 2 channels at 44100 Hz and 128000 bps print as "2CH - 44100 Hz - 128000
        /// bps".
        /// </summary>
        public override string ToString() { return string.Format("{0}CH - {1} Hz - {2} bps", m_numChannels, m_sampleRate, m_bitrate); }
    }
}
