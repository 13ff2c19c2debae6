namespace MFWrapper
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The uncompressed video and audio formats that the source reader is asked for
    /// </summary>
    public unsafe partial class MFEncoder
    {
        #region Internal main parameters (e.g. video formats)

        /// <summary>
        /// Video formats, in the order they are asked for
        /// </summary>
        private static _GUID*[] m_negotiateVideoFormats;

        /// <summary>
        /// Audio formats, in the order they are asked for
        /// </summary>
        private static _GUID*[] m_negotiateAudioFormats;

        static MFEncoder()
        {
            m_negotiateVideoFormats = ToNative(Native.MFVideoFormat_NV12, Native.MFVideoFormat_YUY2, Native.MFVideoFormat_RGB32, Native.MFVideoFormat_RGB24);
            m_negotiateAudioFormats = ToNative(Native.MFAudioFormat_PCM, Native.MFAudioFormat_Float);
        }

        /// <summary>
        /// Copies the GUIDs to memory that never moves.
        /// </summary>
        private static _GUID*[] ToNative(params _GUID[] guids)
        {
            _GUID*[] result = new _GUID*[guids.Length];
            for (int i = 0; i < guids.Length; i++)
            {
                result[i] = (_GUID*)NativeMemory.Alloc((nuint)sizeof(_GUID));
                *result[i] = guids[i];
            }
            return result;
        }
        #endregion
    }
}
