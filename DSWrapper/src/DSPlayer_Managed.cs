/*
 * Disposal for DSPlayer: Stop always runs, while m_stream is disposed and cleared only when
 * disposing is true, as Dispose() passes.
 */
using System;
using System.Runtime.ExceptionServices;

namespace DSWrapper
{
    public partial class DSPlayer
    {
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            Stop();
            if (disposing)
            {
                m_stream?.Dispose();
                m_stream = null;
                GC.SuppressFinalize(this);
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
