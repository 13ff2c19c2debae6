/*
 * Wraps Media Foundation transcoding in a small managed API, reporting failures as MFException
 * with the failing HRESULT. The constructor starts the platform, SetOutput creates a sink writer,
 * and StartEncode configures the streams and then processes the samples. StartEncode refuses to
 * run until m_sourceReader and m_sinkWriter are both set, so input and output must be attached
 * first. Progress reaches callers through the ProgressChange event, and StopEncode clears
 * m_continueEncode. Dispose and the finalizer both end in ReleaseUnmanagedResources.
 */
namespace MFWrapper
{
    using System;
    using System.Collections.Generic;

    using System.Runtime.ExceptionServices;

    public enum ContainerType
    {
        MF_ASF = 0,
        MF_MP4,
        MF_3GP
    }

    #region Events and exceptions

    public class ProgressChangeEventArgs : EventArgs
    {
        private double m_progress;
        public ProgressChangeEventArgs(double progress) { m_progress = progress; }

        public double Progress { get { return m_progress; } }
    }

    public class MFException : Exception
    {
        private int m_hr;

        public MFException(string message, int hr) : base(message) { m_hr = hr; }

        /// <summary>
        /// The x16 format pads the HRESULT to sixteen hex digits, so a negative code prints as
        /// eight zeros followed by its own eight digits.
        /// </summary>
        public override string Message { get { return string.Format("{0} HRESULT=0x{1:x16}", base.Message, m_hr); } }
        
        public int Result { get { return m_hr; } }
    }
    #endregion

    #region Main
    public unsafe partial class MFEncoder : IDisposable
    {
        #region Events
        public event EventHandler<ProgressChangeEventArgs> ProgressChange;
        #endregion

        List<StreamInfoItem> m_sourceStreams = new List<StreamInfoItem>();
        
        VideoStream m_videoFormat = null;
        AudioStream m_audioFormat = null;

        bool m_isMFStarted = false;

        bool m_continueEncode = false;

        bool m_hardwareTransform = false;

        uint m_streamsCountSel = 0;

        long m_startTime = 0;
        long m_endTime = 0;

        #region Constructor/Destructor
        public MFEncoder()
        {         
            // A nonzero HRESULT from MFStartup leaves m_isMFStarted false and the constructor
            // throws, so a constructed encoder always has Media Foundation started.
            int hr = Native.MFStartup(0x00020070, 0);
            if (hr == 0) m_isMFStarted = true;

            if (!m_isMFStarted) throw new MFException("Media Foundation initialization failed", hr);
        }

        ~MFEncoder()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released the unmanaged resources, so the finalizer is
            // suppressed to keep it from releasing them a second time.
            GC.SuppressFinalize(this);            
        }
        #endregion        

        public void SetInput(string inputPath)
        {
            // The cast to object makes overload resolution pick the overload taking object instead
            // of calling this method again.
            SetInput(inputPath as object);
        }

        public void SetInput(System.IO.Stream inputStream)
        {
            SetInput(inputStream as object);
        }

        /// <summary>
        /// The whole input is encoded; a null format keeps the source stream's own.
        /// </summary>
        public void SetOutput(System.IO.Stream outputStream, ContainerType containerType, VideoStream videoFormat, AudioStream audioFormat)
        {
            SetOutput(outputStream, containerType, videoFormat, audioFormat, 0, 0);
        }

        /// <summary>
        /// Times as in DSEncoder.SetOutput: a zero endTime means no end limit.
        /// </summary>
        public void SetOutput(System.IO.Stream outputStream, ContainerType containerType, VideoStream videoFormat, AudioStream audioFormat, long startTime, long endTime)
        {
            // A zero endTime means no end limit, so the order check is skipped in that case: start
            // 5 with end 0 passes, while start 5 with end 3 throws.
            if (startTime < 0 || endTime < 0 || (endTime != 0 && startTime > endTime))
                throw new MFException("Unable to create output", unchecked((int)0x80070057));

            // Formats and times are stored only after the sink writer is created, so a failure
            // here leaves the previous values in place.
            int hr = CreateSinkWriter(outputStream, containerType);
            if (hr != 0) throw new MFException("Unable to create output", hr);

            m_videoFormat = videoFormat;
            m_audioFormat = audioFormat;
            m_startTime = startTime;
            m_endTime = endTime;
        }

        /// <summary>
        /// Start encode process. Please subscribe to event before call
        /// </summary>
        public void StartEncode()
        {
            if (!m_isMFStarted) throw new MFException("Media Foundation is not initialized", 0);
            if (m_sourceReader == null) throw new MFException("Unknown input", 0);
            if (m_sinkWriter == null) throw new MFException("Unknown output", 0);

            int hr = ConfigureStreams();
            if (hr != 0) throw new MFException("Input file does not contain supported audio / video codec", hr);

            // ProcessSamples runs on the calling thread, so StartEncode does not return until it
            // does.
            hr = ProcessSamples();

            if(hr != 0) throw new MFException("Unable to recode entire input", hr);
        }

        public void StopEncode()
        {
            // StartEncode blocks while encoding, so this can only be reached meanwhile from a
            // ProgressChange handler or from another thread.
            m_continueEncode = false;
        }

        /// <summary>
        /// Returns the encoder's own list, so the items are the objects the encoder holds, and
        /// setting IsSelected on them changes its selection.
        /// </summary>
        public IEnumerable<StreamInfoItem> SourceStreams { get { return m_sourceStreams; } }

        public bool HardwareTransform { get { return m_hardwareTransform; } set { m_hardwareTransform = value; } }

        #region Event wrappers
        private void OnProgressChange(ProgressChangeEventArgs arg)
        {
            // With no subscribers the event is null and no progress is reported.
            if (ProgressChange != null) ProgressChange(this, arg);
        }
        #endregion

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Runs for both Dispose and the finalizer whatever the value of disposing, since only
            // unmanaged resources are released here.
            ReleaseUnmanagedResources();
        }
    }
    #endregion
}
