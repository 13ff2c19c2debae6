// Stand-in for Media Foundation, a part of Windows: startup, media types and attributes, a source reader
// over a path or a Stream, and a sink writer over a Stream. The reader gives each stream only in its native
// subtype (it has no decoder); the writer writes each sample's bytes in order and encodes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Native;

internal static unsafe partial class Native
{
    internal const Int32 MF_E_PLATFORM_NOT_INITIALIZED = unchecked((Int32)0xC00D36B0), MF_E_INVALIDREQUEST = unchecked((Int32)0xC00D36B2),
        MF_E_INVALIDSTREAMNUMBER = unchecked((Int32)0xC00D36B3), MF_E_INVALIDMEDIATYPE = unchecked((Int32)0xC00D36B4),
        MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((Int32)0xC00D36C4),
        MF_E_ATTRIBUTENOTFOUND = unchecked((Int32)0xC00D36E6);
    internal const UInt32 MF_SOURCE_READER_ANY_STREAM = 0xFFFFFFFE, MF_SOURCE_READER_MEDIASOURCE = 0xFFFFFFFF, MF_SOURCE_READERF_ENDOFSTREAM = 2;

    internal static readonly _GUID MFMediaType_Video = _GUID.FourCC("vids"), MFMediaType_Audio = _GUID.FourCC("auds"),
        MFVideoFormat_H264 = _GUID.FourCC("H264"), MFVideoFormat_WMV1 = _GUID.FourCC("WMV1"), MFVideoFormat_WMV2 = _GUID.FourCC("WMV2"),
        MFVideoFormat_WMV3 = _GUID.FourCC("WMV3"), MFVideoFormat_WVC1 = _GUID.FourCC("WVC1"), MFVideoFormat_NV12 = _GUID.FourCC("NV12"),
        MFVideoFormat_YUY2 = _GUID.FourCC("YUY2"), MFVideoFormat_RGB32 = _GUID.FourCC(21), MFVideoFormat_RGB24 = _GUID.FourCC(20),
        MFAudioFormat_PCM = _GUID.FourCC(1), MFAudioFormat_Float = _GUID.FourCC(3), MFAudioFormat_AAC = _GUID.FourCC(0x1610),
        MFAudioFormat_WMAudioV8 = _GUID.FourCC(0x161), MFAudioFormat_WMAudioV9 = _GUID.FourCC(0x162),
        // The attribute keys and container types: stand-in values.
        MF_MT_MAJOR_TYPE = Key(1), MF_MT_SUBTYPE = Key(2), MF_MT_FRAME_SIZE = Key(3), MF_MT_FRAME_RATE = Key(4), MF_MT_PIXEL_ASPECT_RATIO = Key(5),
        MF_MT_INTERLACE_MODE = Key(6), MF_MT_AVG_BITRATE = Key(7), MF_MT_AUDIO_NUM_CHANNELS = Key(8), MF_MT_AUDIO_SAMPLES_PER_SECOND = Key(9),
        MF_MT_AUDIO_AVG_BYTES_PER_SECOND = Key(10), MF_PD_DURATION = Key(11), MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = Key(12),
        MF_TRANSCODE_CONTAINERTYPE = Key(13), MFTranscodeContainerType_ASF = Key(14), MFTranscodeContainerType_MPEG4 = Key(15), MFTranscodeContainerType_3GP = Key(16);

    static _GUID Key(UInt16 number) { return new Guid(0x4d46534e, number, 0, 0, 0, 0, 0, 0, 0, 0, 0); }

    static Int32 s_started;

    /// <summary>
    /// Version and flags are ignored and every call succeeds. Media Foundation instead rejects a
    /// version it does not match with MF_E_BAD_STARTUP_VERSION.
    /// </summary>
    internal static Int32 MFStartup(UInt32 version, UInt32 flags) { s_started++; return 0; }

    internal static Int32 MFShutdown() { s_started--; return 0; }

    internal static Int32 MFCreateAttributes(IMFAttributes** attributes, UInt32 initialSize) { return ComObject.Out(new MediaType(), (void**)attributes); }

    internal static Int32 MFCreateMediaType(IMFMediaType** mediaType) { return ComObject.Out(new MediaType(), (void**)mediaType); }

    // A byte stream over a managed Stream, as Windows makes one from a .NET stream's IUnknown.
    internal static Int32 MFCreateMFByteStreamOnStreamEx(Object stream, IMFByteStream** byteStream) { return ComObject.Out(stream as Stream, (void**)byteStream); }

    internal static Int32 MFCreateSourceReaderFromURL(String url, IMFAttributes* attributes, IMFSourceReader** reader)
    {
        return CreateSourceReader(() => RiffFile.Open(url), reader);
    }

    internal static Int32 MFCreateSourceReaderFromByteStream(IMFByteStream* byteStream, IMFAttributes* attributes, IMFSourceReader** reader)
    {
        return CreateSourceReader(() => new RiffFile(ComObject.Of<Stream>(byteStream)), reader);
    }

    static Int32 CreateSourceReader(Func<RiffFile> open, IMFSourceReader** reader)
    {
        *reader = null;
        try
        {
            return s_started > 0 ? ComObject.Out(new SourceReader(open()), (void**)reader) : MF_E_PLATFORM_NOT_INITIALIZED;
        }
        catch (Exception e)
        {
            return e is InvalidDataException ? MF_E_UNSUPPORTED_BYTESTREAM_TYPE : e.HResult;
        }
    }

    /// <summary>
    /// url and attributes are ignored and every byte goes to byteStream. When no byte stream is
    /// given, Media Foundation writes a file at the URL and picks the container from the URL or
    /// from MF_TRANSCODE_CONTAINERTYPE.
    /// </summary>
    internal static Int32 MFCreateSinkWriterFromURL(String url, IMFByteStream* byteStream, IMFAttributes* attributes, IMFSinkWriter** writer)
    {
        *writer = null;
        return s_started > 0 ? ComObject.Out(new SinkWriter { Stream = ComObject.Of<Stream>(byteStream) }, (void**)writer) : MF_E_PLATFORM_NOT_INITIALIZED;
    }
}

// The attributes of a media type, reader or writer: UInt32, UInt64 or _GUID values.
internal class MediaType : Dictionary<Guid, Object>
{
    internal unsafe Int32 Get<T>(Guid key, T* value) where T : unmanaged
    {
        Object found;
        // A value stored under another type also gives MF_E_ATTRIBUTENOTFOUND here, where Media
        // Foundation reports MF_E_INVALIDTYPE.
        if (!TryGetValue(key, out found) || !(found is T))
            return MF_E_ATTRIBUTENOTFOUND;
        *value = (T)found;
        return 0;
    }

    internal Int32 Set(Guid key, Object value)
    {
        this[key] = value;
        return 0;
    }
}

internal class MFSample
{
    internal Int64 Time;
    internal Byte[] Data;
}

internal class SourceReader
{
    internal RiffFile File;
    internal Boolean[] Selected, Ended;
    Int32[] m_next;

    internal SourceReader(RiffFile file)
    {
        File = file;
        Ended = new Boolean[file.Streams.Count];
        m_next = new Int32[file.Streams.Count];
        // The first video and the first audio stream start selected.
        Selected = file.Streams.Select((s, i) => s.Type != "txts" && file.Streams.FindIndex(t => t.Type == s.Type) == i).ToArray();
    }

    internal MediaType NativeType(UInt32 index)
    {
        RiffStream stream = File.Streams[(Int32)index];
        MediaType type = new MediaType { { MF_MT_MAJOR_TYPE, _GUID.FourCC(stream.Type) } };
        if (stream.Type == "vids")
        {
            type[MF_MT_SUBTYPE] = stream.Handler != 0 ? _GUID.FourCC(stream.Handler) : stream.BitCount == 24 ? MFVideoFormat_RGB24 : MFVideoFormat_RGB32;
            type[MF_MT_FRAME_SIZE] = (UInt64)stream.Width << 32 | (UInt32)stream.Height;
            type[MF_MT_FRAME_RATE] = (UInt64)stream.Rate << 32 | stream.Scale;
            type[MF_MT_INTERLACE_MODE] = 2u;
            type[MF_MT_AVG_BITRATE] = (UInt32)(stream.Samples.Sum(s => (Int64)s.Size) * 8 * 10000000 / Math.Max(stream.Duration, 1));
        }
        else if (stream.Type == "auds")
        {
            type[MF_MT_SUBTYPE] = _GUID.FourCC(stream.Handler);
            type[MF_MT_AUDIO_NUM_CHANNELS] = stream.Channels;
            type[MF_MT_AUDIO_SAMPLES_PER_SECOND] = stream.SampleRate;
            type[MF_MT_AUDIO_AVG_BYTES_PER_SECOND] = stream.ByteRate;
        }
        return type;
    }

    // The earliest next sample of the selected streams; a stream with none left reports its end once.
    internal MFSample Read(UInt32 streamIndex, out UInt32 actualIndex, out UInt32 flags)
    {
        Int32 best = -1;
        Int64 bestTime = Int64.MaxValue;
        for (Int32 i = 0; i < Selected.Length; i++)
        {
            RiffStream stream = File.Streams[i];
            Int64 time = m_next[i] < stream.Samples.Count ? stream.Samples[m_next[i]].Time : stream.Duration;
            if (Selected[i] && !Ended[i] && (streamIndex == MF_SOURCE_READER_ANY_STREAM || streamIndex == i) && time < bestTime)
            {
                best = i;
                bestTime = time;
            }
        }
        actualIndex = best < 0 ? streamIndex : (UInt32)best;
        flags = best < 0 || m_next[best] == File.Streams[best].Samples.Count ? MF_SOURCE_READERF_ENDOFSTREAM : 0;
        if (flags != 0)
        {
            if (best >= 0) Ended[best] = true;
            return null;
        }
        var sample = File.Streams[best].Samples[m_next[best]++];
        return new MFSample { Time = sample.Time, Data = File.ReadSample(sample) };
    }
}

internal class SinkWriter
{
    internal Stream Stream;
    internal UInt32 Streams;
    internal Boolean Writing;
}

internal unsafe struct IMFAttributes
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
    public Int32 SetUINT32(_GUID key, UInt32 value) { return ((MediaType)m_object.Target).Set(key, value); }
    public Int32 SetGUID(_GUID key, _GUID value) { return ((MediaType)m_object.Target).Set(key, value); }
}

internal unsafe struct IMFMediaType
{
    ComObject m_object;
    MediaType Type { get { return (MediaType)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 GetGUID(_GUID key, _GUID* value) { return Type.Get(key, value); }
    public Int32 GetUINT32(_GUID key, UInt32* value) { return Type.Get(key, value); }
    public Int32 GetUINT64(_GUID key, UInt64* value) { return Type.Get(key, value); }
    public Int32 SetGUID(_GUID key, _GUID value) { return Type.Set(key, value); }
    public Int32 SetUINT32(_GUID key, UInt32 value) { return Type.Set(key, value); }
    public Int32 SetUINT64(_GUID key, UInt64 value) { return Type.Set(key, value); }
}

internal unsafe struct IMFByteStream
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
}

internal unsafe struct IMFSample
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
    public Int32 SetSampleTime(Int64 time) { ((MFSample)m_object.Target).Time = time; return 0; }
}

internal unsafe struct IMFSourceReader
{
    ComObject m_object;
    SourceReader Reader { get { return (SourceReader)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }

    /// <summary>
    /// typeIndex is ignored, so every index gives the same type. Media Foundation returns
    /// MF_E_NO_MORE_TYPES past the last native type, so a loop that waits for that error never ends
    /// against this stub.
    /// </summary>
    public Int32 GetNativeMediaType(UInt32 streamIndex, UInt32 typeIndex, IMFMediaType** mediaType)
    {
        *mediaType = null;
        if (streamIndex >= Reader.Selected.Length)
            return MF_E_INVALIDSTREAMNUMBER;
        return ComObject.Out(Reader.NativeType(streamIndex), (void**)mediaType);
    }

    public Int32 GetCurrentMediaType(UInt32 streamIndex, IMFMediaType** mediaType) { return GetNativeMediaType(streamIndex, 0, mediaType); }

    // Takes only the stream's native subtype.
    public Int32 SetCurrentMediaType(UInt32 streamIndex, UInt32* reserved, IMFMediaType* mediaType)
    {
        Object subtype;
        if (streamIndex >= Reader.Selected.Length)
            return MF_E_INVALIDSTREAMNUMBER;
        return ComObject.Of<MediaType>(mediaType).TryGetValue(MF_MT_SUBTYPE, out subtype) && subtype.Equals(Reader.NativeType(streamIndex)[MF_MT_SUBTYPE]) ? 0 : MF_E_INVALIDMEDIATYPE;
    }

    public Int32 GetStreamSelection(UInt32 streamIndex, Int32* selected)
    {
        if (streamIndex >= Reader.Selected.Length)
            return MF_E_INVALIDSTREAMNUMBER;
        *selected = Reader.Selected[streamIndex] ? 1 : 0;
        return 0;
    }

    public Int32 SetStreamSelection(UInt32 streamIndex, Int32 selected)
    {
        if (streamIndex >= Reader.Selected.Length)
            return MF_E_INVALIDSTREAMNUMBER;
        Reader.Selected[streamIndex] = selected != 0;
        return 0;
    }

    public Int32 GetPresentationAttribute(UInt32 streamIndex, _GUID key, Int64* value)
    {
        *value = Reader.File.Duration;
        return streamIndex == MF_SOURCE_READER_MEDIASOURCE && (Guid)key == MF_PD_DURATION ? 0 : MF_E_ATTRIBUTENOTFOUND;
    }

    /// <summary>
    /// controlFlags are ignored. An index past the streams gives the end-of-stream flag with a
    /// result of 0, where Media Foundation returns MF_E_INVALIDSTREAMNUMBER.
    /// </summary>
    public Int32 ReadSample(UInt32 streamIndex, UInt32 controlFlags, UInt32* actualIndex, UInt32* streamFlags, Int64* timestamp, IMFSample** sample)
    {
        MFSample read = Reader.Read(streamIndex, out *actualIndex, out *streamFlags);
        *timestamp = read == null ? 0 : read.Time;
        *sample = read == null ? null : (IMFSample*)ComObject.Create(read);
        return 0;
    }
}

internal unsafe struct IMFSinkWriter
{
    ComObject m_object;
    SinkWriter Writer { get { return (SinkWriter)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }

    public Int32 AddStream(IMFMediaType* targetType, UInt32* streamIndex)
    {
        *streamIndex = Writer.Streams++;
        return 0;
    }

    /// <summary>
    /// The input type and the encoding parameters are not checked, while Media Foundation fails
    /// when it finds no transform from the input type to the stream's target type.
    /// </summary>
    public Int32 SetInputMediaType(UInt32 streamIndex, IMFMediaType* inputType, IMFAttributes* encodingParameters)
    {
        return streamIndex < Writer.Streams ? 0 : MF_E_INVALIDSTREAMNUMBER;
    }

    public Int32 BeginWriting() { Writer.Writing = true; return 0; }

    public Int32 WriteSample(UInt32 streamIndex, IMFSample* sample)
    {
        if (!Writer.Writing || streamIndex >= Writer.Streams)
            return Writer.Writing ? MF_E_INVALIDSTREAMNUMBER : MF_E_INVALIDREQUEST;
        Byte[] data = ComObject.Of<MFSample>(sample).Data;
        Writer.Stream.Write(data, 0, data.Length);
        return 0;
    }

    public Int32 Finalize()
    {
        Int32 hr = Writer.Writing ? 0 : MF_E_INVALIDREQUEST;
        Writer.Writing = false;
        return hr;
    }
}
