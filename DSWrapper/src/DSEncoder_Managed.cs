/*
 * Raises ProgressChange and releases the native filter graph objects on Dispose.
 */
using System;
using System.Runtime.ExceptionServices;

namespace DSWrapper
{
    public partial class DSEncoder
    {
        void OnProgressChange(ProgressChangeEventArgs arg)
        {
            // Copying the handler to a local stops an unsubscribe between the null check and the
            // call from causing a null invocation.
            EventHandler<ProgressChangeEventArgs> eventHandler = ProgressChange;

            if (eventHandler != null)
            {
                eventHandler(this, arg);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(Boolean disposing)
        {
            // Runs whether or not disposing is true. Nulling the pointers afterwards means a
            // second Dispose passes nulls, which Release skips.
            Release(m_filterGraph, m_sourceFilter, m_demuxFilter);
            m_filterGraph = null;
            m_sourceFilter = null;
            m_demuxFilter = null;
            if (disposing)
            {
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
