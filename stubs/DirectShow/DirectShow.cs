// Stand-in for DirectShow, a part of Windows: the host functions, GUIDs, structs and interface pointers
// that DSWrapper calls. Each interface struct forwards to the stand-in object behind it (FilterGraph.cs).
using System;
using System.Collections.Generic;
using System.IO;
using static Native;

internal enum _PinDirection
{
    PINDIR_INPUT = 0,
    PINDIR_OUTPUT = 1
}

internal unsafe struct AM_MEDIA_TYPE
{
    public _GUID majortype;
    public _GUID subtype;
    public Byte* pbFormat;
}

internal struct VIDEOINFOHEADER
{
    public BITMAPINFOHEADER bmiHeader;
}

internal struct BITMAPINFOHEADER
{
    public Int32 biWidth;
    public Int32 biHeight;
}

internal unsafe struct PIN_INFO
{
    public IBaseFilter* pFilter;
    public fixed Char achName[128];
}

internal unsafe struct FILTER_INFO
{
    public fixed Char achName[128];
}

internal static unsafe partial class Native
{
    internal const Int32 S_FALSE = 1, EC_COMPLETE = 1, E_ABORT = unchecked((Int32)0x80004004), E_POINTER = unchecked((Int32)0x80004003),
        REGDB_E_CLASSNOTREG = unchecked((Int32)0x80040154), VFW_E_NOT_FOUND = unchecked((Int32)0x80040216), VFW_E_CANNOT_CONNECT = unchecked((Int32)0x80040217);
    internal const UInt32 AM_SEEKING_AbsolutePositioning = 1;

    // Stand-in values, but for the media types that Windows forms from a FOURCC or a format tag.
    internal static readonly _GUID CLSID_FilterGraph = StandIn(1), IID_IFilterGraph = StandIn(2), IID_IGraphBuilder = StandIn(3),
        IID_IMediaControl = StandIn(4), IID_IMediaEvent = StandIn(5), IID_IMediaSeeking = StandIn(6), IID_IBaseFilter = StandIn(7),
        IID_IPropertyBag = StandIn(8), CLSID_AviSplitter = StandIn(9), CLSID_WAVEParser = StandIn(10), CLSID_VideoRenderer = StandIn(11),
        CLSID_DSoundRender = StandIn(12), CLSID_VideoInputDeviceCategory = StandIn(13), CLSID_AudioInputDeviceCategory = StandIn(14),
        CLSID_DesktopSource = StandIn(15), CLSID_HMCVideoEncoder = StandIn(16), CLSID_HMCAudioEncoder = StandIn(17), CLSID_HMCMuxer = StandIn(18),
        CLSID_MPEG2VideoEncoder = StandIn(19), CLSID_MPEG2AudioEncoder = StandIn(20), CLSID_MPEG2Muxer = StandIn(21),
        CLSID_VP8Encoder = StandIn(22), CLSID_VorbisEncoder = StandIn(23), CLSID_MatroskaMuxer = StandIn(24), CLSID_WebmMuxer = StandIn(25),
        CLSID_WMVideoEncoder = StandIn(26), CLSID_WMAudioEncoder = StandIn(27), CLSID_ASFMuxer = StandIn(28),
        MEDIATYPE_Stream = StandIn(29), MEDIASUBTYPE_Avi = StandIn(30), MEDIASUBTYPE_WAVE = StandIn(31), MEDIASUBTYPE_MPEG1System = StandIn(32),
        MEDIASUBTYPE_MPEG2_PROGRAM = StandIn(33), MEDIASUBTYPE_MPEG2_TRANSPORT = StandIn(34), MEDIASUBTYPE_Asf = StandIn(35),
        MEDIASUBTYPE_MP4 = StandIn(36), MEDIASUBTYPE_FLV = StandIn(37), MEDIASUBTYPE_WebM = StandIn(38), MEDIASUBTYPE_MPEG_ADTS_AAC = _GUID.FourCC(0x1600),
        MEDIATYPE_Video = _GUID.FourCC("vids"), MEDIATYPE_Audio = _GUID.FourCC("auds"), MEDIATYPE_Text = _GUID.FourCC("txts");

    static _GUID StandIn(UInt16 number) { return new Guid(0x5354414e, number, 0, 0, 0, 0, 0, 0, 0, 0, 0); }

    // The graph or a filter the stand-in knows; the MPEG-2 filters only while DSHOW_STANDIN_MPEG2 is 1.
    internal static Int32 CoCreateInstance(_GUID clsid, _GUID iid, void** ppv)
    {
        Object created = FilterGraph.Create(clsid);
        *ppv = null;
        return created == null ? REGDB_E_CLASSNOTREG : FilterGraph.QueryInterface(created, iid, ppv);
    }

    // The capture devices of a category, one at a time; S_FALSE past the last.
    internal static Int32 EnumDevices(_GUID category, UInt32 index, IBaseFilter** device)
    {
        return ComObject.Out(LiveSource.Device(category, index), (void**)device) < 0 ? S_FALSE : 0;
    }

    // One source filter with the output pins of both capture devices.
    internal static Int32 CreateCaptureSource(IBaseFilter* video, IBaseFilter* audio, IBaseFilter** source)
    {
        return ComObject.Out(LiveSource.Combine(ComObject.Of<Filter>(video), ComObject.Of<Filter>(audio)), (void**)source);
    }

    internal static Int32 CreateStreamSource(Stream stream, IBaseFilter** source) { return ComObject.Out(new Source(stream), (void**)source); }

    internal static Int32 CreateStreamWriter(Stream stream, IBaseFilter** writer) { return ComObject.Out(Sink.Writer(stream), (void**)writer); }

    internal static void FreeMediaType(AM_MEDIA_TYPE* mediaType)
    {
        System.Runtime.InteropServices.Marshal.FreeCoTaskMem((IntPtr)mediaType->pbFormat);
        mediaType->pbFormat = null;
    }
}

internal unsafe struct IFilterGraph
{
    ComObject m_object;
    FilterGraph Graph { get { return (FilterGraph)m_object.Target; } }
    public Int32 QueryInterface(_GUID iid, void** ppv) { return FilterGraph.QueryInterface(Graph, iid, ppv); }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 AddFilter(IBaseFilter* filter, String name) { return Graph.AddFilter(ComObject.Of<Filter>(filter), name); }
    public Int32 RemoveFilter(IBaseFilter* filter) { return Graph.RemoveFilter(ComObject.Of<Filter>(filter)); }
}

internal unsafe struct IGraphBuilder
{
    ComObject m_object;
    FilterGraph Graph { get { return (FilterGraph)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 AddFilter(IBaseFilter* filter, String name) { return Graph.AddFilter(ComObject.Of<Filter>(filter), name); }
    public Int32 RemoveFilter(IBaseFilter* filter) { return Graph.RemoveFilter(ComObject.Of<Filter>(filter)); }
    public Int32 Connect(IPin* output, IPin* input) { return FilterGraph.Connect(ComObject.Of<Pin>(output), ComObject.Of<Pin>(input)); }
    public Int32 AddSourceFilter(String fileName, String filterName, IBaseFilter** filter) { return Graph.AddSourceFilter(fileName, filterName, filter); }
}

internal unsafe struct IMediaControl
{
    ComObject m_object;
    FilterGraph Graph { get { return (FilterGraph)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 Run() { return Graph.Run(); }
    public Int32 Stop() { return Graph.Stop(); }
}

internal unsafe struct IMediaSeeking
{
    ComObject m_object;
    // A demultiplexer seeks through its graph.
    FilterGraph Graph { get { return m_object.Target as FilterGraph ?? ((Filter)m_object.Target).Graph; } }
    public UInt32 Release() { return m_object.Release(); }
    /// <summary>
    /// This always succeeds and ignores the time format. DirectShow's GetDuration can return an
    /// error HRESULT, which GetDuration and StartEncode would turn into an exception.
    /// </summary>
    public Int32 GetDuration(Int64* duration) { *duration = Graph.Duration; return 0; }
    public Int32 GetCurrentPosition(Int64* current) { *current = Graph.Position; return 0; }
    public Int32 SetPositions(Int64* current, UInt32 currentFlags, Int64* stop, UInt32 stopFlags)
    {
        // A position moves here only when its flag equals absolute positioning exactly. Relative
        // positioning, or absolute combined with other flags, is ignored and 0 is returned,
        // whereas DirectShow honors them.
        if (currentFlags == AM_SEEKING_AbsolutePositioning) Graph.Start = *current;
        if (stopFlags == AM_SEEKING_AbsolutePositioning) Graph.End = *stop;
        return 0;
    }
}

internal unsafe struct IMediaEvent
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
    public Int32 WaitForCompletion(Int32 timeout, Int32* eventCode) { return ((FilterGraph)m_object.Target).WaitForCompletion(timeout, eventCode); }
}

internal unsafe struct IBaseFilter
{
    ComObject m_object;
    Filter Filter { get { return (Filter)m_object.Target; } }
    public Int32 QueryInterface(_GUID iid, void** ppv) { return FilterGraph.QueryInterface(Filter, iid, ppv); }
    public UInt32 AddRef() { return m_object.AddRef(); }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 EnumPins(IEnumPins** pins) { return ComObject.Out(new Queue<Pin>(Filter.Pins), (void**)pins); }
    public Int32 QueryFilterInfo(FILTER_INFO* info) { FilterGraph.CopyName(Filter.Name, info->achName); return 0; }
}

internal unsafe struct IEnumPins
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
    public Int32 Next(UInt32 count, IPin** pins, UInt32* fetched)
    {
        Queue<Pin> left = (Queue<Pin>)m_object.Target;
        UInt32 n = 0;
        for (; n < count && left.Count > 0; n++)
            pins[n] = (IPin*)ComObject.Create(left.Dequeue());
        if (fetched != null) *fetched = n;
        return n == count ? 0 : S_FALSE;
    }
}

internal unsafe struct IPin
{
    ComObject m_object;
    Pin Pin { get { return (Pin)m_object.Target; } }
    public UInt32 Release() { return m_object.Release(); }
    public Int32 QueryDirection(_PinDirection* direction) { *direction = Pin.Direction; return 0; }
    public Int32 ConnectedTo(IPin** pin) { return ComObject.Out(Pin.Connected, (void**)pin) < 0 ? VFW_E_NOT_CONNECTED : 0; }
    public Int32 QueryPinInfo(PIN_INFO* info)
    {
        info->pFilter = (IBaseFilter*)ComObject.Create(Pin.Filter);
        FilterGraph.CopyName(Pin.Name, info->achName);
        return 0;
    }
    public Int32 ConnectionMediaType(AM_MEDIA_TYPE* mediaType) { return Pin.GetMediaType(mediaType); }
    const Int32 VFW_E_NOT_CONNECTED = unchecked((Int32)0x80040209);
}

internal unsafe struct IPropertyBag
{
    ComObject m_object;
    public UInt32 Release() { return m_object.Release(); }
    /// <summary>
    /// Any name and value are stored and 0 is returned. A DirectShow property bag can reject a
    /// write with an error HRESULT.
    /// </summary>
    public Int32 Write(String name, Object value) { ((Filter)m_object.Target).Settings[name] = value; return 0; }
}
