/*
 * Event data for DSEncoder.ProgressChange, holding one progress value fixed at construction.
 */
using System;

namespace DSWrapper
{
    public class ProgressChangeEventArgs : EventArgs
    {
        double m_progress;

        public ProgressChangeEventArgs(double progress)
        {
            m_progress = progress;
        }

        public double Progress { get { return m_progress; } }
    }
}
