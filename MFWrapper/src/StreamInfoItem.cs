/*
 * Describes one source stream for callers: its index, whether it is audio, video or unknown, its
 * format and whether it is selected for encoding. Selection is held as an int so that
 * IsSelectedInternal can hand on the raw value, while the public IsSelected reads any nonzero
 * value as true and writes back only 1 or 0.
 */
namespace MFWrapper
{
    using System;

    public enum StreamMediaType
    {
        Audio = 0,
        Video,
        Unknown,
    }

    public class StreamInfoItem
    {
        private StreamMediaType m_mediaType;

        private int m_selected;
        private uint m_index;
        private uint m_outputIndex;

        private VideoStream m_videoStream;
        private AudioStream m_audioStream;

        public uint Index { get { return m_index; } }
        public StreamMediaType MediaType { get { return m_mediaType; } }

        public bool IsSelected { get { return m_selected != 0; } set { m_selected = value ? 1 : 0; } }
        
        public VideoStream Video { get { return m_videoStream; } }
        public AudioStream Audio { get { return m_audioStream; } }

        public override string ToString()
        {
            // Uses the video description if present, else the audio one, else "No info"; for
            // example, a selected unknown stream 2 prints "Unknown stream (2) - True - No info".
            return string.Format("{0} stream ({1}) - {2} - {3}", m_mediaType, m_index, (m_selected != 0), m_videoStream != null ? m_videoStream.ToString() : (m_audioStream != null ? m_audioStream.ToString() : "No info") );
        }

        internal StreamInfoItem(uint index, int selected, AudioStream stream)
        {
            m_mediaType = StreamMediaType.Audio;
            m_selected = selected;
            m_index = index;
            m_audioStream = stream;
        }
        
        internal StreamInfoItem(uint index, int selected, VideoStream stream)
        {
            m_mediaType = StreamMediaType.Video;
            m_selected = selected;
            m_index = index;
            m_videoStream = stream;
        }

        /// <summary>
        /// Leaves both descriptions null, which makes ToString fall back to "No info".
        /// </summary>
        internal StreamInfoItem(uint index, int selected)
        {
            m_mediaType = StreamMediaType.Unknown;
            m_selected = selected;
            m_index = index;

            m_videoStream = null;
        }


        /// <summary>
        /// Set only from inside the assembly and kept separate from Index, so the two numbers can
        /// differ.
        /// </summary>
        internal uint OutputIndex { get { return m_outputIndex; } set { m_outputIndex = value; } }
        internal int IsSelectedInternal { get { return m_selected; } }
    }
}
