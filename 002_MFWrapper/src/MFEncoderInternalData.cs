namespace MFWrapper
{
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// Internal code: initialize Media Foundation TransCode object supported video and audio
    /// </summary>
    public unsafe partial class MFEncoder
    {
        #region Internal main parameters (e.g. video formats)

        /// <summary>
        /// Types of video for opportunity of encoding
        /// </summary>
        private static _GUID*[] m_negotiateVideoFormats;

        /// <summary>
        /// Types of audio for opportunity of encoding
        /// </summary>
        private static _GUID*[] m_negotiateAudioFormats;
        #endregion
    }
}
