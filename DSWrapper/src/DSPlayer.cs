/*
 * Plays a media stream through a DirectShow filter graph. Play builds a chain from a source filter
 * over the stream, through a demultiplexer, to one renderer for each audio or video pin. It then
 * starts the graph and keeps only the IMediaControl and the stream in a new DSPlayer. Stop halts
 * and releases that control, and Dispose calls Stop before disposing the stream.
 */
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

        /// <summary>
        /// Plays a Stream that holds a media file; DSException when it can't be played.
        /// </summary>
        public static unsafe DSPlayer Play(Stream stream)
        {
            IFilterGraph* graph = null;
            IGraphBuilder* graphBuilder = null;
            IBaseFilter* source = null;
            IBaseFilter* demux = null;
            IMediaControl* mediaControl = null;
            IPin* pin;
            // Each step runs only while hr is non-negative. The first failure skips the remaining
            // steps, and its code is the one carried by the exception.
            Int32 hr = Native.CoCreateInstance(Native.CLSID_FilterGraph, Native.IID_IFilterGraph, (void**)&graph);
            if (hr >= 0)
                hr = graph->QueryInterface(Native.IID_IGraphBuilder, (void**)&graphBuilder);
            if (hr >= 0)
                hr = Native.CreateStreamSource(stream, &source);
            if (hr >= 0)
                hr = graphBuilder->AddFilter(source, "Source");
            // AddDemux tries the AVI splitter and then the WAVE parser. If neither connects, it
            // leaves demux null and returns a failing hr.
            if (hr >= 0)
                hr = DSEncoder.AddDemux(graphBuilder, source, &demux);
            for (Int32 i = 0; hr >= 0 && (pin = DSEncoder.GetPin(demux, _PinDirection.PINDIR_OUTPUT, i)) != null; i++)
            {
                AM_MEDIA_TYPE mediaType;
                IBaseFilter* renderer = null;
                pin->ConnectionMediaType(&mediaType);
                // The major type is copied out before FreeMediaType frees the structure.
                Guid major = mediaType.majortype;
                Native.FreeMediaType(&mediaType);
                // Pins of any other major type stay unconnected and do not fail the loop.
                if (major == Native.MEDIATYPE_Video || major == Native.MEDIATYPE_Audio)
                {
                    hr = DSEncoder.AddFilter(graphBuilder, major == Native.MEDIATYPE_Video ? Native.CLSID_VideoRenderer : Native.CLSID_DSoundRender, [], &renderer);
                    if (hr >= 0)
                        hr = DSEncoder.ConnectPins(graphBuilder, pin, renderer, 0);
                }
                // The graph holds its own reference to an added renderer, so the local reference
                // can be released here.
                if (renderer != null) renderer->Release();
                pin->Release();
            }
            if (hr >= 0)
                hr = graph->QueryInterface(Native.IID_IMediaControl, (void**)&mediaControl);
            if (hr >= 0)
                hr = mediaControl->Run();
            // The local references are released on success as well. The media control is an
            // interface on the same graph object, so its reference keeps the graph alive.
            if (graphBuilder != null) graphBuilder->Release();
            DSEncoder.Release(graph, source, demux);
            if (hr < 0)
            {
                if (mediaControl != null) mediaControl->Release();
                throw new DSException("Unable to play stream", hr);
            }
            return new DSPlayer(mediaControl, stream);
        }

        /// <summary>
        /// Stops the playback and lets the graph go.
        /// </summary>
        unsafe void Stop()
        {
            if (m_mediaControl != null)
            {
                // Clearing the field makes later calls, such as a second Dispose, do nothing.
                m_mediaControl->Stop();
                m_mediaControl->Release();
                m_mediaControl = null;
            }
        }
    }
}
