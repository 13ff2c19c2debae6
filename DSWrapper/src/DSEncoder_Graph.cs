/*
 * Builds and runs the graphs behind an encode. Either SetInput overload produces a graph, a source
 * and a demultiplexer and hands them to SetGraph. SetGraph swaps them in and fills m_sourcePins
 * from the demultiplexer's outputs. StartEncode needs that graph, m_outputStream and
 * m_containerType. It adds a stream writer, lets the container wire encoders and muxer, seeks to
 * the range, runs the graph, and polls for completion while raising ProgressChange.
 */
using System;

namespace DSWrapper
{
    public partial class DSEncoder
    {
        /// <summary>
        /// With seekable set, the demultiplexer must be able to seek, as reading the duration needs.
        /// </summary>
        internal unsafe void SetInput(String filePath, Boolean seekable)
        {
            IFilterGraph* graph = null;
            IGraphBuilder* graphBuilder = null;
            IBaseFilter* source = null;
            IBaseFilter* demux = null;
            IMediaSeeking* seeking = null;
            Int32 hr = Native.CoCreateInstance(Native.CLSID_FilterGraph, Native.IID_IFilterGraph, (void**)&graph);
            if (hr >= 0)
                hr = graph->QueryInterface(Native.IID_IGraphBuilder, (void**)&graphBuilder);
            if (hr >= 0)
                hr = graphBuilder->AddSourceFilter(filePath, "Source", &source);
            if (hr >= 0)
                hr = AddDemux(graphBuilder, source, &demux);
            // The seeking interface is only a probe. If the demultiplexer lacks it, hr goes
            // negative and SetGraph throws. The pointer is released at once.
            if (hr >= 0 && seekable)
                hr = demux->QueryInterface(Native.IID_IMediaSeeking, (void**)&seeking);
            if (seeking != null) seeking->Release();
            // graphBuilder is a second reference to the graph object; graph itself is what
            // SetGraph keeps.
            if (graphBuilder != null) graphBuilder->Release();
            // SetGraph takes over the graph, source and demux references in both cases. It keeps
            // them, or, when hr is negative, releases them and throws.
            SetGraph(hr, graph, source, demux);
        }

        /// <summary>
        /// The capture source's filter is both source and demultiplexer.
        /// </summary>
        public unsafe void SetInput(InputType input)
        {
            IFilterGraph* graph = null;
            IBaseFilter* filter = null;
            Int32 hr = input.GetInputFilter(&filter);
            // An extra reference is taken because one filter is stored as both m_sourceFilter and
            // m_demuxFilter. SetGraph passes both of these to Release.
            if (filter != null) filter->AddRef();
            if (hr >= 0)
                hr = Native.CoCreateInstance(Native.CLSID_FilterGraph, Native.IID_IFilterGraph, (void**)&graph);
            if (hr >= 0)
                hr = graph->AddFilter(filter, "Input");
            SetGraph(hr, graph, filter, filter);
        }

        /// <summary>
        /// Keeps a new input graph, in place of an earlier one, and lists its pins, all selected.
        /// </summary>
        unsafe void SetGraph(Int32 hr, IFilterGraph* graph, IBaseFilter* source, IBaseFilter* demux)
        {
            if (hr < 0)
            {
                Release(graph, source, demux);
                throw new DSException("Unable to open input", hr);
            }
            // The previous input is released only after the new graph has succeeded. On failure,
            // the path above leaves the current input in place.
            Release(m_filterGraph, m_sourceFilter, m_demuxFilter);
            m_filterGraph = graph;
            m_sourceFilter = source;
            m_demuxFilter = demux;
            m_sourcePins.Clear();
            IPin* pin;
            // Output pins are taken by index until GetPin returns null. Index i is stored so that
            // StartEncode can fetch the same pin again.
            for (UInt32 i = 0; (pin = GetPin(demux, _PinDirection.PINDIR_OUTPUT, (Int32)i)) != null; i++)
            {
                AM_MEDIA_TYPE mediaType;
                PIN_INFO info;
                pin->ConnectionMediaType(&mediaType);
                pin->QueryPinInfo(&info);
                // QueryPinInfo adds a reference to the owning filter. Only the name is used, so
                // that reference is dropped right away.
                info.pFilter->Release();
                Guid major = mediaType.majortype;
                // A pin whose major type is neither video, audio nor text is left out of the list.
                // It still uses up an index, so indices in the list can have gaps.
                if (major == Native.MEDIATYPE_Video)
                    m_sourcePins.Add(new PinVideoItem(i, 1, ((VIDEOINFOHEADER*)mediaType.pbFormat)->bmiHeader.biWidth, ((VIDEOINFOHEADER*)mediaType.pbFormat)->bmiHeader.biHeight));
                else if (major == Native.MEDIATYPE_Audio)
                    m_sourcePins.Add(new PinInfoItem(i, 1, PinMediaType.Audio));
                else if (major == Native.MEDIATYPE_Text)
                    m_sourcePins.Add(new PinSubtitleItem(i, 1, new String(info.achName)));
                Native.FreeMediaType(&mediaType);
                pin->Release();
            }
        }

        /// <summary>
        /// The input's duration in milliseconds.
        /// </summary>
        internal unsafe Int64 GetDuration()
        {
            IMediaSeeking* seeking = null;
            Int64 duration = 0;
            Int32 hr = m_filterGraph->QueryInterface(Native.IID_IMediaSeeking, (void**)&seeking);
            if (hr >= 0)
            {
                hr = seeking->GetDuration(&duration);
                seeking->Release();
            }
            if (hr < 0)
                throw new DSException("Unable to read duration", hr);
            // Durations are in 100-nanosecond units. For example, 600,000,000 divided by 10000
            // gives 60,000 ms, which is one minute.
            return duration / 10000;
        }

        /// <summary>
        /// Encodes the first selected pin of each kind until the end or StopEncode. Subscribe to
        /// ProgressChange before the call.
        /// </summary>
        public unsafe void StartEncode()
        {
            if (m_filterGraph == null || m_outputStream == null || m_containerType == null)
                throw new DSException("Unknown input or output", 0);

            IGraphBuilder* graphBuilder = null;
            IBaseFilter* writer = null;
            IPin* writerPin = null;
            IPin* videoPin = null, audioPin = null, subtitlePin = null;
            IMediaSeeking* seeking = null;
            IMediaControl* control = null;
            IMediaEvent* mediaEvent = null;
            // Times are in the graph's 100 ns units. An m_endTime of 0 means encode to the end;
            // the duration replaces it below.
            Int64 start = m_startTime, end = m_endTime, position = 0;
            Int32 code;

            Int32 hr = ClearGraphFrom(m_filterGraph, m_demuxFilter);
            foreach (PinInfoItem item in m_sourcePins)
            {
                // The slot is chosen by kind, and anything that is neither video nor audio counts
                // as subtitle. A filled slot is never overwritten, so two selected audio pins give
                // audioPin from whichever comes first in m_sourcePins.
                IPin** pin = item.MediaType == PinMediaType.Video ? &videoPin : item.MediaType == PinMediaType.Audio ? &audioPin : &subtitlePin;
                if (item.IsSelected && *pin == null)
                    *pin = GetPin(m_demuxFilter, _PinDirection.PINDIR_OUTPUT, (Int32)item.Index);
            }
            if (hr >= 0)
                hr = m_filterGraph->QueryInterface(Native.IID_IGraphBuilder, (void**)&graphBuilder);
            if (hr >= 0)
                hr = Native.CreateStreamWriter(m_outputStream, &writer);
            if (hr >= 0)
                hr = graphBuilder->AddFilter(writer, "Writer");
            if (hr >= 0)
            {
                writerPin = GetFirstPin(writer, _PinDirection.PINDIR_INPUT);
                // The container receives null for any kind that has no selected pin.
                hr = m_containerType.ConfigureContainer(graphBuilder, videoPin, audioPin, subtitlePin, writerPin);
            }
            if (hr >= 0)
                hr = m_filterGraph->QueryInterface(Native.IID_IMediaSeeking, (void**)&seeking);
            if (hr >= 0 && end == 0)
                hr = seeking->GetDuration(&end);
            if (hr >= 0)
                hr = seeking->SetPositions(&start, Native.AM_SEEKING_AbsolutePositioning, &end, Native.AM_SEEKING_AbsolutePositioning);
            if (hr >= 0)
                hr = m_filterGraph->QueryInterface(Native.IID_IMediaControl, (void**)&control);
            if (hr >= 0)
                hr = m_filterGraph->QueryInterface(Native.IID_IMediaEvent, (void**)&mediaEvent);

            // Progress starts at 0 before the graph runs, so a handler can stop the encode at once.
            m_continueEncode = 1;
            if (hr >= 0)
                OnProgressChange(new ProgressChangeEventArgs(0));
            // A handler that clears m_continueEncode during the 0 event keeps Run from being
            // called. hr stays non-negative, so no exception follows.
            if (hr >= 0 && m_continueEncode != 0)
                hr = control->Run();
            while (hr >= 0 && m_continueEncode != 0)
            {
                // Each call waits up to 100 ms. A non-negative result means the graph finished,
                // which is reported as 1.0. A timeout returns an error code, and the loop then
                // reports the position reached.
                if (mediaEvent->WaitForCompletion(100, &code) >= 0)
                {
                    OnProgressChange(new ProgressChangeEventArgs(1.0));
                    break;
                }
                seeking->GetCurrentPosition(&position);
                // For example, start 0, end 600,000,000 and position 150,000,000 give 0.25. A
                // range whose end does not exceed its start reports 0 instead of dividing by zero.
                OnProgressChange(new ProgressChangeEventArgs(end > start ? (Double)(position - start) / (end - start) : 0));
            }
            if (control != null) control->Stop();

            // Any of these pins may still be null if setup failed early.
            foreach (IntPtr pin in new[] { (IntPtr)videoPin, (IntPtr)audioPin, (IntPtr)subtitlePin, (IntPtr)writerPin })
                if (pin != IntPtr.Zero) ((IPin*)pin)->Release();
            if (writer != null) writer->Release();
            if (graphBuilder != null) graphBuilder->Release();
            if (seeking != null) seeking->Release();
            if (control != null) control->Release();
            if (mediaEvent != null) mediaEvent->Release();
            // The exception is raised only after every reference has been released.
            if (hr < 0)
                throw new DSException("Unable to encode", hr);
        }
    }
}
