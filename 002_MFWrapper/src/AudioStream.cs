namespace MFWrapper
{
    using System;

    using System.Runtime.InteropServices;

    public enum AudioFormat
    {
        AAC = 0,
        WMAudioV8,
        WMAudioV9
    }

    /// <summary>
    /// Fields are only read here; nothing in this class assigns them, so they keep their defaults
    /// unless set by code in the library.
    /// </summary>
    public class AudioStream
    {
        private Guid m_subtype;
        
        private uint m_numChannels;
        private uint m_sampleRate;

        private uint m_bitrate;

        public uint Bitrate { get { return m_bitrate; } }
        public uint SampleRate { get { return m_sampleRate; } }
        public uint NumChannels { get { return m_numChannels; } }

        public override string ToString() { return string.Format("{0}CH - {1} Hz - {2} bps", m_numChannels, m_sampleRate, m_bitrate); }
    }
}
