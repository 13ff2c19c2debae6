// Stand-in for DirectShow, a part of Windows: the filter graph and its filters. Samples pass through
// untouched; renderers present them at their time stamps; capture devices give blank frames and silence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using static Native;

internal record struct MediaSample(Int64 Time, Byte[] Data);

internal class Pin
{
    internal Filter Filter;
    internal _PinDirection Direction;
    internal String Name;
    internal Guid Major, Subtype;
    internal Int32 Width, Height;
    internal Pin Connected;
    internal Guid Accepts;
    // An input pin takes this major type or subtype (empty: any); a source's output pin gives its samples
    // from a start time on, in time order, and a live one in real time.
    internal Func<Int64, IEnumerable<MediaSample>> Feed;
    internal Boolean Live;

    /// <summary>
    /// Only a video pin gets a format block, and that block holds just the width and height;
    /// formattype and cbFormat stay empty. In DirectShow a connection media type names its format
    /// type and the block's size, and audio pins usually carry a WAVEFORMATEX.
    /// </summary>
    internal unsafe Int32 GetMediaType(AM_MEDIA_TYPE* mediaType)
    {
        VIDEOINFOHEADER* format = Major == MEDIATYPE_Video ? (VIDEOINFOHEADER*)Marshal.AllocCoTaskMem(sizeof(VIDEOINFOHEADER)) : null;
        if (format != null)
            format->bmiHeader = new BITMAPINFOHEADER { biWidth = Width, biHeight = Height };
        *mediaType = new AM_MEDIA_TYPE { majortype = Major, subtype = Subtype, pbFormat = (Byte*)format };
        return 0;
    }
}

internal class Filter
{
    internal String Name;
    internal FilterGraph Graph;
    internal Int64 Duration;
    internal List<Pin> Pins = new List<Pin>();
    internal Dictionary<String, Object> Settings = new Dictionary<String, Object>();

    internal Filter(String name) { Name = name; }

    // An encoder (one input of a major type) or a muxer (several of any type), with one output.
    internal Filter(String name, Guid major, Int32 inputs = 1) : this(name)
    {
        for (Int32 i = 0; i < inputs; i++)
            AddPin(_PinDirection.PINDIR_INPUT, "Input", Guid.Empty).Accepts = inputs == 1 ? major : Guid.Empty;
        AddPin(_PinDirection.PINDIR_OUTPUT, "Output", major);
    }

    internal Pin AddPin(_PinDirection direction, String name, Guid major)
    {
        Pin pin = new Pin { Filter = this, Direction = direction, Name = name, Major = major };
        Pins.Add(pin);
        return pin;
    }

    internal virtual Int32 OnConnect(Pin input) { return 0; }

    internal virtual void Receive(Pin input, MediaSample sample)
    {
        foreach (Pin pin in Pins)
            if (pin.Direction == _PinDirection.PINDIR_OUTPUT && pin.Connected != null)
                pin.Connected.Filter.Receive(pin.Connected, sample);
    }
}

internal class Source : Filter
{
    internal RiffFile File;

    internal Source(Stream stream) : base("Source")
    {
        Pin output = AddPin(_PinDirection.PINDIR_OUTPUT, "Output", MEDIATYPE_Stream);
        try
        {
            File = new RiffFile(stream);
            output.Subtype = File.Form == "AVI " ? MEDIASUBTYPE_Avi : MEDIASUBTYPE_WAVE;
        }
        catch (Exception)
        {
        }
    }
}

internal class Demux : Filter
{
    internal Demux(Guid subtype) : base("Demultiplexer")
    {
        AddPin(_PinDirection.PINDIR_INPUT, "Input", Guid.Empty).Accepts = subtype;
    }

    internal override Int32 OnConnect(Pin input)
    {
        RiffFile file = ((Source)input.Connected.Filter).File;
        Duration = file.Duration;
        foreach (RiffStream stream in file.Streams)
        {
            Pin pin = AddPin(_PinDirection.PINDIR_OUTPUT, stream.Name, _GUID.FourCC(stream.Type));
            pin.Subtype = _GUID.FourCC(stream.Handler);
            pin.Width = stream.Width;
            pin.Height = stream.Height;
            pin.Feed = start => stream.Samples.Where(s => s.Time >= start).Select(s => new MediaSample(s.Time, file.ReadSample(s)));
        }
        return 0;
    }
}

/// <summary>
/// A writer or a renderer: it takes samples of a major type (empty: any) and keeps them.
/// </summary>
internal class Sink : Filter
{
    Action<Sink, MediaSample> m_take;

    internal Sink(Guid major, Action<Sink, MediaSample> take) : base("Sink")
    {
        m_take = take;
        AddPin(_PinDirection.PINDIR_INPUT, "Input", Guid.Empty).Accepts = major;
    }

    internal override void Receive(Pin input, MediaSample sample) { m_take(this, sample); }

    internal static Sink Writer(Stream stream) { return new Sink(Guid.Empty, (f, s) => { lock (stream) stream.Write(s.Data); }); }

    // Renderers present each sample at its time stamp.
    internal static Sink Renderer(Guid major) { return new Sink(major, (f, s) => f.Graph.WaitUntil(s.Time - f.Graph.Start)); }
}

internal class LiveSource : Filter
{
    LiveSource(String name, Guid major, Int32 width, Int32 height, UInt32 rate, Int32 size) : base(name)
    {
        Pin pin = AddPin(_PinDirection.PINDIR_OUTPUT, name, major);
        pin.Width = width;
        pin.Height = height;
        pin.Live = true;
        Settings["FrameRate"] = rate;
        pin.Feed = start => Blank(10000000 / Convert.ToInt64(Settings["FrameRate"]), size);
    }

    static IEnumerable<MediaSample> Blank(Int64 interval, Int32 size)
    {
        for (Int64 i = 0; ; i++)
            yield return new MediaSample(i * interval, new Byte[size]);
    }

    internal static Filter Desktop() { return new LiveSource("Desktop", MEDIATYPE_Video, 320, 240, 10, 320 * 240 * 4); }

    internal static Filter Device(Guid category, UInt32 index)
    {
        if (index == 0 && category == CLSID_VideoInputDeviceCategory)
            return new LiveSource("Stand-in Camera", MEDIATYPE_Video, 160, 120, 15, 160 * 120 * 4);
        if (index == 0 && category == CLSID_AudioInputDeviceCategory)
            return new LiveSource("Stand-in Microphone", MEDIATYPE_Audio, 0, 0, 10, 44100 * 4 / 10);
        return null;
    }

    internal static Filter Combine(Filter video, Filter audio)
    {
        Filter source = new Filter("Capture Source");
        foreach (Pin pin in video.Pins.Concat(audio.Pins))
        {
            pin.Filter = source;
            source.Pins.Add(pin);
        }
        return source;
    }
}

internal class FilterGraph
{
    static readonly Dictionary<Guid, Func<Filter>> s_filters = new Dictionary<Guid, Func<Filter>>
    {
        { CLSID_AviSplitter, () => new Demux(MEDIASUBTYPE_Avi) },
        { CLSID_WAVEParser, () => new Demux(MEDIASUBTYPE_WAVE) },
        { CLSID_VideoRenderer, () => Sink.Renderer(MEDIATYPE_Video) },
        { CLSID_DSoundRender, () => Sink.Renderer(MEDIATYPE_Audio) },
        { CLSID_DesktopSource, LiveSource.Desktop },
    };

    static FilterGraph()
    {
        foreach (Guid clsid in new Guid[] { CLSID_HMCVideoEncoder, CLSID_MPEG2VideoEncoder, CLSID_VP8Encoder, CLSID_WMVideoEncoder })
            s_filters[clsid] = () => new Filter("Video Encoder", MEDIATYPE_Video);
        foreach (Guid clsid in new Guid[] { CLSID_HMCAudioEncoder, CLSID_MPEG2AudioEncoder, CLSID_VorbisEncoder, CLSID_WMAudioEncoder })
            s_filters[clsid] = () => new Filter("Audio Encoder", MEDIATYPE_Audio);
        foreach (Guid clsid in new Guid[] { CLSID_HMCMuxer, CLSID_MPEG2Muxer, CLSID_MatroskaMuxer, CLSID_WebmMuxer, CLSID_ASFMuxer })
            s_filters[clsid] = () => new Filter("Muxer", MEDIATYPE_Stream, 3);
    }
    static readonly Guid[] s_mpeg2 = { CLSID_MPEG2VideoEncoder, CLSID_MPEG2AudioEncoder, CLSID_MPEG2Muxer };

    List<Filter> m_filters = new List<Filter>();
    Thread m_thread;
    volatile Boolean m_running;
    ManualResetEvent m_complete = new ManualResetEvent(false);
    Stopwatch m_clock = new Stopwatch();
    internal Int64 Start, End, Position;

    internal Int64 Duration { get { return m_filters.Select(f => f.Duration).DefaultIfEmpty().Max(); } }

    internal static Object Create(Guid clsid)
    {
        Func<Filter> create;
        if (clsid == CLSID_FilterGraph)
            return new FilterGraph();
        if (s_mpeg2.Contains(clsid) && Environment.GetEnvironmentVariable("DSHOW_STANDIN_MPEG2") != "1")
            return null;
        return s_filters.TryGetValue(clsid, out create) ? create() : null;
    }

    internal static unsafe Int32 QueryInterface(Object target, _GUID iid, void** ppv)
    {
        Guid g = iid;
        // IUnknown is in neither list, so asking for it yields no object here, although every COM
        // object in Windows answers it.
        Boolean known = target is FilterGraph
            ? g == IID_IFilterGraph || g == IID_IGraphBuilder || g == IID_IMediaControl || g == IID_IMediaEvent || g == IID_IMediaSeeking
            : g == IID_IBaseFilter || g == IID_IPropertyBag || (g == IID_IMediaSeeking && target is Demux);
        return ComObject.Out(known ? target : null, ppv);
    }

    internal static unsafe void CopyName(String name, Char* target)
    {
        (name + "\0").AsSpan(0, Math.Min(name.Length + 1, 128)).CopyTo(new Span<Char>(target, 128));
    }

    /// <summary>
    /// The name is ignored here, unlike DirectShow, which keeps it as the filter's name in the
    /// graph and changes it when that name is already taken.
    /// </summary>
    internal Int32 AddFilter(Filter filter, String name)
    {
        if (filter == null)
            return E_POINTER;
        filter.Graph = this;
        m_filters.Add(filter);
        return 0;
    }

    internal Int32 RemoveFilter(Filter filter)
    {
        foreach (Pin pin in filter.Pins.Where(p => p.Connected != null))
            pin.Connected = pin.Connected.Connected = null;
        return m_filters.Remove(filter) ? 0 : VFW_E_NOT_FOUND;
    }

    internal unsafe Int32 AddSourceFilter(String fileName, String filterName, IBaseFilter** filter)
    {
        try
        {
            Source source = new Source(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            AddFilter(source, filterName);
            return ComObject.Out(source, (void**)filter);
        }
        catch (Exception e)
        {
            *filter = null;
            return e.HResult;
        }
    }

    internal static Int32 Connect(Pin output, Pin input)
    {
        if (output == null || input == null)
            return E_POINTER;
        if (output.Direction != _PinDirection.PINDIR_OUTPUT || input.Direction != _PinDirection.PINDIR_INPUT || output.Connected != null || input.Connected != null
            || (input.Accepts != Guid.Empty && input.Accepts != output.Major && input.Accepts != output.Subtype))
            return VFW_E_CANNOT_CONNECT;
        output.Connected = input;
        input.Connected = output;
        return input.Filter.OnConnect(input);
    }

    internal Int32 Run()
    {
        if (m_thread != null)
            return 0;
        var feeds = m_filters.SelectMany(f => f.Pins).Where(p => p.Feed != null && p.Connected != null)
            .Select(p => (Pin: p, Samples: p.Feed(Start).GetEnumerator())).ToList();
        m_complete.Reset();
        m_running = true;
        m_clock.Restart();
        m_thread = new Thread(() => Deliver(feeds)) { IsBackground = true };
        m_thread.Start();
        return 0;
    }

    // Gives out the samples of every source pin in time order, clipped to the seek positions.
    void Deliver(List<(Pin Pin, IEnumerator<MediaSample> Samples)> feeds)
    {
        feeds.RemoveAll(f => !f.Samples.MoveNext());
        while (m_running && feeds.Count > 0)
        {
            var feed = feeds.MinBy(f => f.Samples.Current.Time);
            MediaSample sample = feed.Samples.Current;
            if (End != 0 && sample.Time >= End)
            {
                feeds.Remove(feed);
                continue;
            }
            if (feed.Pin.Live)
                WaitUntil(sample.Time);
            if (!m_running)
                break;
            feed.Pin.Connected.Filter.Receive(feed.Pin.Connected, sample);
            Position = sample.Time;
            if (!feed.Samples.MoveNext())
                feeds.Remove(feed);
        }
        if (m_running)
            m_complete.Set();
    }

    internal void WaitUntil(Int64 time)
    {
        while (m_running && m_clock.Elapsed.Ticks < time)
            Thread.Sleep(5);
    }

    internal Int32 Stop()
    {
        m_running = false;
        if (m_thread != null && m_thread != Thread.CurrentThread)
            m_thread.Join();
        m_thread = null;
        return 0;
    }

    internal unsafe Int32 WaitForCompletion(Int32 timeout, Int32* eventCode)
    {
        *eventCode = m_complete.WaitOne(timeout) ? EC_COMPLETE : 0;
        return *eventCode == EC_COMPLETE ? 0 : E_ABORT;
    }
}
