/*
 * Drives a transcode in which a Media Foundation source reader decodes the input and a sink writer
 * encodes into the output stream. SetInput opens the reader and records one StreamInfoItem per
 * source stream, and CreateSinkWriter opens the writer. ConfigureStreams then selects streams and
 * pairs each with a writer stream through AddOutputStream, and ProcessSamples copies samples
 * across. The reader and writer pointers are shared by these calls and released by
 * ReleaseUnmanagedResources.
 */
namespace MFWrapper
{
    using System;

    public unsafe partial class MFEncoder
    {
        #region Internals and configuration
        /// <summary>
        /// Native COM pointers; both must be non-null before StartEncode.
        /// </summary>
        private IMFSourceReader* m_sourceReader = null;
        private IMFSinkWriter* m_sinkWriter = null;

        /// <summary>
        /// Opens a path or a Stream in place of an earlier input and lists its streams.
        /// </summary>
        private void SetInput(object input)
        {
            IMFAttributes* attributes = null;
            IMFByteStream* byteStream = null;
            IMFSourceReader* sourceReader = null;
            IMFMediaType* type = null;

            // A string input is opened as a URL; anything else is wrapped as a Media Foundation
            // byte stream and read through that.
            int hr = CreateAttributes(&attributes);
            if (hr == 0 && input is string)
                hr = Native.MFCreateSourceReaderFromURL((string)input, attributes, &sourceReader);
            else if (hr == 0)
                hr = Native.MFCreateMFByteStreamOnStreamEx(input, &byteStream);
            if (hr == 0 && byteStream != null)
                hr = Native.MFCreateSourceReaderFromByteStream(byteStream, attributes, &sourceReader);
            if (attributes != null) attributes->Release();
            if (byteStream != null) byteStream->Release();
            if (hr != 0) throw new MFException("Unable to open input", hr);

            // The earlier reader is replaced only after the new one opened, so a failed open
            // leaves the previous input and its SourceStreams list in place.
            if (m_sourceReader != null) m_sourceReader->Release();
            m_sourceReader = sourceReader;
            m_sourceStreams.Clear();
            // Walks stream indexes 0, 1, 2 and so on until asking for native type 0 fails past the
            // last stream; an item is added for every index, so list position equals stream index,
            // which ProcessSamples relies on.
            for (uint i = 0; m_sourceReader->GetNativeMediaType(i, 0, &type) == 0; i++)
            {
                // A value the type lacks stays zero.
                int selected = 0;
                _GUID major, subtype;
                ulong size = 0, rate = 0;
                uint interlace = 0, bitrate = 0, channels = 0, sampleRate = 0, bytesPerSecond = 0;
                m_sourceReader->GetStreamSelection(i, &selected);
                type->GetGUID(Native.MF_MT_MAJOR_TYPE, &major);
                type->GetGUID(Native.MF_MT_SUBTYPE, &subtype);
                // Frame size and rate come packed with the first value in the high 32 bits, e.g.
                // 1920x1080 as (1920 << 32) | 1080, and are split again below by shifting and
                // truncating.
                type->GetUINT64(Native.MF_MT_FRAME_SIZE, &size);
                type->GetUINT64(Native.MF_MT_FRAME_RATE, &rate);
                type->GetUINT32(Native.MF_MT_INTERLACE_MODE, &interlace);
                type->GetUINT32(Native.MF_MT_AVG_BITRATE, &bitrate);
                type->GetUINT32(Native.MF_MT_AUDIO_NUM_CHANNELS, &channels);
                type->GetUINT32(Native.MF_MT_AUDIO_SAMPLES_PER_SECOND, &sampleRate);
                type->GetUINT32(Native.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, &bytesPerSecond);
                type->Release();

                Guid kind = Native.FromGUID(major);
                // Audio bitrate is derived from bytes per second, e.g. 16000 bytes/s becomes
                // 128000 bps; streams of any other major type are listed without format details.
                if (kind == Native.FromGUID(Native.MFMediaType_Video))
                    m_sourceStreams.Add(new StreamInfoItem(i, selected,
                        new VideoStream(Native.FromGUID(subtype), (uint)(size >> 32), (uint)size, (uint)(rate >> 32), (uint)rate, interlace, bitrate)));
                else if (kind == Native.FromGUID(Native.MFMediaType_Audio))
                    m_sourceStreams.Add(new StreamInfoItem(i, selected, new AudioStream(Native.FromGUID(subtype), channels, sampleRate, bytesPerSecond * 8)));
                else
                    m_sourceStreams.Add(new StreamInfoItem(i, selected));
            }
        }

        /// <summary>
        /// Reader and writer both get HardwareTransform.
        /// </summary>
        private int CreateAttributes(IMFAttributes** attributes)
        {
            int hr = Native.MFCreateAttributes(attributes, 2);
            if (hr == 0) hr = (*attributes)->SetUINT32(Native.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, m_hardwareTransform ? 1u : 0u);
            return hr;
        }

        private int CreateSinkWriter(System.IO.Stream outputStream, ContainerType containerType)
        {
            // Indexed by the ContainerType value: 0 ASF, 1 MPEG-4, 2 3GP; a value outside that
            // range throws IndexOutOfRangeException before anything is created.
            _GUID[] containers = { Native.MFTranscodeContainerType_ASF, Native.MFTranscodeContainerType_MPEG4, Native.MFTranscodeContainerType_3GP };
            IMFAttributes* attributes = null;
            IMFByteStream* byteStream = null;
            IMFSinkWriter* sinkWriter = null;

            int hr = CreateAttributes(&attributes);
            if (hr == 0) hr = attributes->SetGUID(Native.MF_TRANSCODE_CONTAINERTYPE, containers[(int)containerType]);
            if (hr == 0) hr = Native.MFCreateMFByteStreamOnStreamEx(outputStream, &byteStream);
            if (hr == 0) hr = Native.MFCreateSinkWriterFromURL(null, byteStream, attributes, &sinkWriter);
            if (attributes != null) attributes->Release();
            if (byteStream != null) byteStream->Release();
            if (hr != 0) return hr;

            if (m_sinkWriter != null) m_sinkWriter->Release();
            m_sinkWriter = sinkWriter;
            return 0;
        }

        /// <summary>
        /// Selects the audio and video streams selected in SourceStreams, each with a writer stream.
        /// </summary>
        private int ConfigureStreams()
        {
            int hr = 0;
            m_streamsCountSel = 0;
            foreach (StreamInfoItem item in m_sourceStreams)
            {
                // Every stream's selection is set explicitly, so the reader delivers only the
                // streams being encoded; unknown media types are never encoded even when selected.
                bool encode = item.IsSelected && item.MediaType != StreamMediaType.Unknown;
                hr = m_sourceReader->SetStreamSelection(item.Index, encode ? 1 : 0);
                if (hr == 0 && encode)
                {
                    m_streamsCountSel++;
                    hr = AddOutputStream(item);
                }
                if (hr != 0) return hr;
            }
            // BeginWriting comes after every stream and input type has been added, because the
            // writer accepts no new streams once writing has started.
            return m_sinkWriter->BeginWriting();
        }

        /// <summary>
        /// The writer takes the target format, else the source's; the reader is asked for each
        /// uncompressed format in turn.
        /// </summary>
        private int AddOutputStream(StreamInfoItem item)
        {
            bool video = item.MediaType == StreamMediaType.Video;
            _GUID major = video ? Native.MFMediaType_Video : Native.MFMediaType_Audio;
            _GUID*[] formats = video ? m_negotiateVideoFormats : m_negotiateAudioFormats;
            IMFMediaType* outputType = null;
            IMFMediaType* inputType = null;
            uint outputIndex = 0;

            int hr = Native.MFCreateMediaType(&outputType);
            // The output type uses the caller's target format when one was given to SetOutput,
            // otherwise the source stream's own values.
            if (hr == 0) hr = video ? SetVideoType(outputType, m_videoFormat ?? item.Video) : SetAudioType(outputType, m_audioFormat ?? item.Audio);
            if (hr == 0) hr = m_sinkWriter->AddStream(outputType, &outputIndex);
            if (outputType != null) outputType->Release();
            item.OutputIndex = outputIndex;

            // Starting at an error value makes the loop run at least once and leaves that error as
            // the result if no format is accepted.
            int negotiated = Native.MF_E_INVALIDMEDIATYPE;
            // Stops at the first uncompressed format the reader accepts, e.g. NV12 rejected then
            // YUY2 accepted leaves the reader decoding to YUY2.
            for (int i = 0; hr == 0 && negotiated != 0 && i < formats.Length; i++)
            {
                hr = Native.MFCreateMediaType(&inputType);
                if (hr == 0) hr = inputType->SetGUID(Native.MF_MT_MAJOR_TYPE, major);
                if (hr == 0) hr = inputType->SetGUID(Native.MF_MT_SUBTYPE, *formats[i]);
                if (hr == 0) negotiated = m_sourceReader->SetCurrentMediaType(item.Index, null, inputType);
                if (inputType != null) inputType->Release();
                inputType = null;
            }
            if (hr == 0) hr = negotiated;
            // The reader's current type is read back so the writer gets the full type the reader
            // settled on, not the two-field request.
            if (hr == 0) hr = m_sourceReader->GetCurrentMediaType(item.Index, &inputType);
            if (hr == 0) hr = m_sinkWriter->SetInputMediaType(outputIndex, inputType, null);
            if (inputType != null) inputType->Release();
            return hr;
        }

        private static int SetVideoType(IMFMediaType* type, VideoStream stream)
        {
            int hr = type->SetGUID(Native.MF_MT_MAJOR_TYPE, Native.MFMediaType_Video);
            if (hr == 0) hr = type->SetGUID(Native.MF_MT_SUBTYPE, stream.Subtype);
            // Pairs are packed high/low into 64 bits, e.g. 30000/1001 fps as (30000 << 32) | 1001.
            if (hr == 0) hr = type->SetUINT64(Native.MF_MT_FRAME_SIZE, (ulong)stream.Width << 32 | stream.Height);
            if (hr == 0) hr = type->SetUINT64(Native.MF_MT_FRAME_RATE, (ulong)stream.Numerator << 32 | stream.Denominator);
            if (hr == 0) hr = type->SetUINT64(Native.MF_MT_PIXEL_ASPECT_RATIO, (ulong)stream.AspectX << 32 | stream.AspectY);
            if (hr == 0) hr = type->SetUINT32(Native.MF_MT_INTERLACE_MODE, stream.InterlaceInternal);
            if (hr == 0) hr = type->SetUINT32(Native.MF_MT_AVG_BITRATE, stream.Bitrate);
            return hr;
        }

        private static int SetAudioType(IMFMediaType* type, AudioStream stream)
        {
            int hr = type->SetGUID(Native.MF_MT_MAJOR_TYPE, Native.MFMediaType_Audio);
            if (hr == 0) hr = type->SetGUID(Native.MF_MT_SUBTYPE, stream.Subtype);
            if (hr == 0) hr = type->SetUINT32(Native.MF_MT_AUDIO_NUM_CHANNELS, stream.NumChannels);
            if (hr == 0) hr = type->SetUINT32(Native.MF_MT_AUDIO_SAMPLES_PER_SECOND, stream.SampleRate);
            // The writer's audio rate is in bytes per second, so 128000 bps is stored as 16000.
            if (hr == 0) hr = type->SetUINT32(Native.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, stream.Bitrate / 8);
            return hr;
        }

        /// <summary>
        /// Copies the samples inside the range, timed from its start, until StopEncode.
        /// </summary>
        private int ProcessSamples()
        {
            long duration = 0, timestamp = 0;
            uint index = 0, flags = 0, ended = 0;
            IMFSample* sample = null;

            // If the duration cannot be read, hr is non-zero and neither the loop nor Finalize
            // runs.
            int hr = m_sourceReader->GetPresentationAttribute(Native.MF_SOURCE_READER_MEDIASOURCE, Native.MF_PD_DURATION, &duration);
            long end = m_endTime != 0 ? m_endTime : duration;
            m_continueEncode = true;
            // The loop ends when every selected stream has reported end of stream, StopEncode has
            // cleared the flag, or a call has failed.
            while (hr == 0 && m_continueEncode && ended < m_streamsCountSel)
            {
                hr = m_sourceReader->ReadSample(Native.MF_SOURCE_READER_ANY_STREAM, 0, &index, &flags, &timestamp, &sample);
                if (hr != 0) break;
                if ((flags & Native.MF_SOURCE_READERF_ENDOFSTREAM) != 0) ended++;
                if (sample == null) continue;

                // Samples before startTime are dropped, and kept samples are retimed so the output
                // starts at zero.
                bool beforeEnd = m_endTime == 0 || timestamp < m_endTime;
                if (beforeEnd && timestamp >= m_startTime)
                {
                    hr = sample->SetSampleTime(timestamp - m_startTime);
                    if (hr == 0) hr = m_sinkWriter->WriteSample(m_sourceStreams[(int)index].OutputIndex, sample);
                    // Progress is the share of the start-to-end range passed, e.g. start 0, end
                    // 600000000 and timestamp 150000000 give 0.25; it is 0 when the range is
                    // empty.
                    OnProgressChange(new ProgressChangeEventArgs(end > m_startTime ? (double)(timestamp - m_startTime) / (end - m_startTime) : 0));
                }
                sample->Release();
                sample = null;
                // The first sample at or past endTime on any stream ends the whole loop.
                if (!beforeEnd) break;
            }
            if (hr == 0) hr = m_sinkWriter->Finalize();
            // A final 1.0 is reported only when StopEncode did not interrupt; a stop at endTime
            // still counts as complete.
            if (hr == 0 && m_continueEncode) OnProgressChange(new ProgressChangeEventArgs(1.0));
            return hr;
        }

        /// <summary>
        /// Releases reader and writer, and shuts Media Foundation down once.
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
            if (m_sourceReader != null) m_sourceReader->Release();
            if (m_sinkWriter != null) m_sinkWriter->Release();
            // Pointers are nulled and the flag cleared, so a second call neither releases twice
            // nor shuts Media Foundation down twice.
            m_sourceReader = null;
            m_sinkWriter = null;

            if (m_isMFStarted) Native.MFShutdown();
            m_isMFStarted = false;
        }
        #endregion
    }
}
