namespace MFWrapper
{
    public unsafe partial class MFEncoder
    {
        #region Internals and configuration
        /// <summary>
        /// Native COM pointers; both must be non-null before StartEncode.
        /// </summary>
        private IMFSourceReader* m_sourceReader = null;
        private IMFSinkWriter* m_sinkWriter = null;
        #endregion
    }
}
