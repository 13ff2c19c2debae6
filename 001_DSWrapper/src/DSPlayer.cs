using System;
using System.IO;

namespace DSWrapper
{
    public partial class DSPlayer : IDisposable
    {
        /// <summary>
        /// Native media-control interface for the graph this player runs.
        /// </summary>
        unsafe IMediaControl* m_mediaControl;
        /// <summary>
        /// Held with the control so the stream outlives playback.
        /// </summary>
        Stream m_stream;

        /// <summary>
        /// Private: instances come from factory methods in this partial class.
        /// </summary>
        private unsafe DSPlayer(IMediaControl* mediaControl, Stream stream)
        {
            m_mediaControl = mediaControl;
            m_stream = stream;
        }
    }
}
