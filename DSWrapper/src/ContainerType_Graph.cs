/*
 * Builds the encoding half of a graph for a container. ConfigureFilters adds the muxer first,
 * because each encoder connects into it, and chains video and audio through AddEncoder. It then
 * connects the muxer's first output to the writer pin. Each step runs only while the HRESULT is
 * non-negative. Every local filter or pin reference is released before return, on success or
 * failure.
 */
using System;

namespace DSWrapper
{
    public abstract partial class ContainerType
    {
        /// <summary>
        /// Asks for the MPEG-2 encoder on every call.
        /// </summary>
        internal static unsafe Boolean IsMPEG2Installed()
        {
            IBaseFilter* encoder = null;
            // A negative HRESULT, such as a class that isn't registered, means no encoder. The
            // instance is only a probe, so it is released at once.
            if (Native.CoCreateInstance(Native.CLSID_MPEG2VideoEncoder, Native.IID_IBaseFilter, (void**)&encoder) < 0)
                return false;
            encoder->Release();
            return true;
        }

        /// <summary>
        /// Wires the pins given through encoders and muxer, each with its settings, to the writer's
        /// pin; subtitles go straight to the muxer when they are on. Returns the first failure.
        /// </summary>
        internal unsafe Int32 ConfigureFilters(IGraphBuilder* graphBuilder, _GUID videoEncoder, _GUID audioEncoder, _GUID muxer,
            IPin* videoPin, IPin* audioPin, IPin* subtitlePin, IPin* writerPin, Object[] videoSettings, Object[] audioSettings, Object[] muxerSettings)
        {
            _GUID subtype;
            IBaseFilter* mux = null;
            // The Subtype pair comes first in the settings list, and the container's muxerSettings
            // follow it.
            Int32 hr = DSEncoder.AddFilter(graphBuilder, muxer, ["Subtype", (Guid)(*GetSubtype(&subtype)), .. muxerSettings], &mux);
            if (hr >= 0 && videoPin != null)
                hr = AddEncoder(graphBuilder, videoEncoder, videoPin, mux, 0, ["Width", m_width, "Height", m_height, "BitrateMode", m_bitrateMode,
                    "Bitrate", m_vidBitrate, "Quality", m_percentQuality, "FrameRate", m_fps, "KeepAspectRatio", m_keepAspectRatio,
                    "Subtitles", m_intSubtitles, "SubtitlesPath", m_intSubtitlesPath, .. videoSettings]);
            if (hr >= 0 && audioPin != null)
                hr = AddEncoder(graphBuilder, audioEncoder, audioPin, mux, 1, ["BitrateMode", m_bitrateMode, "Quality", m_percentQuality, .. audioSettings]);
            // Subtitles are not encoded. They reach muxer input 2 only when m_intSubtitles is set;
            // otherwise the subtitle pin stays unconnected.
            if (hr >= 0 && subtitlePin != null && m_intSubtitles)
                hr = DSEncoder.ConnectPins(graphBuilder, subtitlePin, mux, 2);
            if (hr >= 0)
            {
                IPin* output = DSEncoder.GetFirstPin(mux, _PinDirection.PINDIR_OUTPUT);
                hr = graphBuilder->Connect(output, writerPin);
                if (output != null) output->Release();
            }
            if (mux != null) mux->Release();
            return hr;
        }

        /// <summary>
        /// Adds the encoder with its settings and feeds sourcePin into the encoder's input 0. It
        /// then connects the encoder's first output to mux input muxInput. It returns the first
        /// negative HRESULT, or the last result.
        /// </summary>
        static unsafe Int32 AddEncoder(IGraphBuilder* graphBuilder, _GUID clsid, IPin* sourcePin, IBaseFilter* mux, Int32 muxInput, Object[] settings)
        {
            IBaseFilter* encoder = null;
            Int32 hr = DSEncoder.AddFilter(graphBuilder, clsid, settings, &encoder);
            if (hr >= 0)
                hr = DSEncoder.ConnectPins(graphBuilder, sourcePin, encoder, 0);
            if (hr >= 0)
            {
                IPin* output = DSEncoder.GetFirstPin(encoder, _PinDirection.PINDIR_OUTPUT);
                hr = DSEncoder.ConnectPins(graphBuilder, output, mux, muxInput);
                if (output != null) output->Release();
            }
            if (encoder != null) encoder->Release();
            return hr;
        }
    }
}
