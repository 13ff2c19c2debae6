// Stand-in support shared by the DirectShow, Media Foundation and Shell stand-ins: the one small RIFF
// reader. It reads the headers of an AVI or WAV file and indexes its samples; it decodes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal class RiffStream
{
    internal String Type; // "vids", "auds" or "txts"
    internal String Name = "";
    internal UInt32 Handler; // biCompression or wFormatTag
    internal Int32 Width, Height, BitCount;
    internal UInt32 Scale = 1, Rate = 1;
    internal UInt32 Channels, SampleRate, ByteRate;
    // Each sample's offset, size and time (100 ns); its data is read only when asked for.
    internal List<(Int64 Offset, Int32 Size, Int64 Time)> Samples = new List<(Int64, Int32, Int64)>();
    internal Int64 Duration;
    Int64 m_bytes;

    // Audio is timed by its byte rate, any other stream by its stream header's rate.
    Int64 TimeOf(Int64 count, Int64 bytes)
    {
        return Type == "auds" ? bytes * 10000000 / Math.Max(ByteRate, 1) : count * 10000000 * Scale / Math.Max(Rate, 1);
    }

    internal void Add(Int64 offset, Int32 size)
    {
        Samples.Add((offset, size, TimeOf(Samples.Count, m_bytes)));
        m_bytes += size;
        Duration = TimeOf(Samples.Count, m_bytes);
    }
}

internal class RiffFile
{
    internal String Form;
    internal List<RiffStream> Streams = new List<RiffStream>();
    internal Dictionary<String, String> Info = new Dictionary<String, String>();
    Stream m_stream;
    BinaryReader m_reader;

    internal Int64 Duration { get { return Streams.Count == 0 ? 0 : Streams.Max(s => s.Duration); } }

    // Throws InvalidDataException for anything but an AVI or WAV file.
    internal RiffFile(Stream stream)
    {
        m_stream = stream;
        m_reader = new BinaryReader(stream, Encoding.ASCII, true);
        stream.Position = 0;
        if (stream.Length < 12 || FourCC() != "RIFF")
            throw new InvalidDataException("not a RIFF file");
        Int64 end = Math.Min(8 + (Int64)m_reader.ReadUInt32(), stream.Length);
        Form = FourCC();
        if (Form != "AVI " && Form != "WAVE")
            throw new InvalidDataException("not an AVI or WAV file");
        ReadList(end, false);
    }

    internal static RiffFile Open(String path)
    {
        return new RiffFile(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
    }

    internal Byte[] ReadSample((Int64 Offset, Int32 Size, Int64 Time) sample)
    {
        lock (m_stream)
        {
            m_stream.Position = sample.Offset;
            return m_reader.ReadBytes(sample.Size);
        }
    }

    String FourCC() { return Encoding.ASCII.GetString(m_reader.ReadBytes(4)); }

    void ReadList(Int64 end, Boolean info)
    {
        while (m_stream.Position + 8 <= end)
        {
            String id = FourCC();
            UInt32 size = m_reader.ReadUInt32();
            Int64 data = m_stream.Position, next = data + size + (size & 1);
            if (id == "LIST")
            {
                ReadList(Math.Min(data + size, end), FourCC() == "INFO");
            }
            else if (info)
                Info[id] = Encoding.ASCII.GetString(m_reader.ReadBytes((Int32)size)).TrimEnd('\0');
            else
                ReadChunk(id, data, (Int32)Math.Min(size, end - data));
            m_stream.Position = next;
        }
    }

    void ReadChunk(String id, Int64 data, Int32 size)
    {
        RiffStream last = Streams.LastOrDefault();
        switch (id)
        {
            case "strh":
                Streams.Add(last = new RiffStream { Type = FourCC() });
                m_stream.Position = data + 20;
                last.Scale = m_reader.ReadUInt32();
                last.Rate = m_reader.ReadUInt32();
                break;
            case "fmt ":
                Streams.Add(last = new RiffStream { Type = "auds" });
                goto case "strf";
            case "strf":
                if (last.Type == "vids")
                {
                    m_stream.Position = data + 4;
                    last.Width = m_reader.ReadInt32();
                    last.Height = Math.Abs(m_reader.ReadInt32());
                    m_reader.ReadUInt16();
                    last.BitCount = m_reader.ReadUInt16();
                    last.Handler = m_reader.ReadUInt32();
                }
                else if (last.Type == "auds")
                {
                    last.Handler = m_reader.ReadUInt16();
                    last.Channels = m_reader.ReadUInt16();
                    last.SampleRate = m_reader.ReadUInt32();
                    last.ByteRate = m_reader.ReadUInt32();
                }
                break;
            case "strn":
                last.Name = Encoding.ASCII.GetString(m_reader.ReadBytes(size)).TrimEnd('\0');
                break;
            case "data":
                // A WAV file's data is cut into samples of a tenth of a second.
                Int32 block = (Int32)Math.Max(last.ByteRate / 10, 1);
                for (Int32 offset = 0; offset < size; offset += block)
                    last.Add(data + offset, Math.Min(block, size - offset));
                break;
            default:
                Int32 index;
                if (Form == "AVI " && Int32.TryParse(id.Substring(0, 2), out index) && index < Streams.Count)
                    Streams[index].Add(data, size);
                break;
        }
    }
}
