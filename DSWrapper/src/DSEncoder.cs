/*
 * Holds the encoder's settings between calls. SetInput and SetOutput record the source,
 * destination stream, container type and an optional time window, and StopEncode clears the run
 * flag. SourcePins exposes the pin list that MediaFile reads after SetInput. The native graph,
 * source and demux pointers start null and are released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DSWrapper
{
    public partial class DSEncoder : IDisposable
    {
        public event EventHandler<ProgressChangeEventArgs> ProgressChange;

        List<PinInfoItem> m_sourcePins;
        ContainerType m_containerType;
        Int32 m_continueEncode = 0;
        Int64 m_startTime = 0;
        Int64 m_endTime = 0;
        unsafe IFilterGraph* m_filterGraph = null;
        unsafe IBaseFilter* m_sourceFilter = null;
        unsafe IBaseFilter* m_demuxFilter = null;
        Stream m_outputStream;

        public unsafe DSEncoder()
        {
            m_containerType = null;
            m_continueEncode = 0;
            m_startTime = 0;
            m_endTime = 0;
            m_filterGraph = null;
            m_sourceFilter = null;
            m_demuxFilter = null;
            m_outputStream = null;
            m_sourcePins = new List<PinInfoItem>();
        }

        public void SetInput(String filePath)
        {
            // Passes false as the second argument, whereas MediaFile.GetVideoInfo calls the
            // two-argument form with true.
            SetInput(filePath, false);
        }

        public void SetOutput(Stream outputStream, ContainerType containerType, Int64 startTime, Int64 endTime)
        {
            // An endTime of 0 skips the order check, so start 5000 with end 0 is accepted while
            // start 5000 with end 3000 throws. A negative value always throws.
            if (startTime < 0 || endTime < 0 || (endTime != 0 && startTime > endTime))
                throw new DSException("Unable to create output", unchecked((Int32)0x80070057));

            m_startTime = startTime;
            m_endTime = endTime;
            m_outputStream = outputStream;
            m_containerType = containerType;
        }

        public void SetOutput(Stream outputStream, ContainerType containerType)
        {
            // This overload does no checks and resets both times to 0.
            m_startTime = 0;
            m_endTime = 0;
            m_outputStream = outputStream;
            m_containerType = containerType;
        }

        public void StopEncode()
        {
            // Only writes the field; it neither waits nor touches the graph.
            m_continueEncode = 0;
        }

        public IEnumerable<PinInfoItem> SourcePins
        {
            // Returns the live list, so callers see later changes and can set IsSelected on its
            // items.
            get { return m_sourcePins; }
        }
    }
}
