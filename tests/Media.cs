using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Writes the tiny media files the tests read. Video sample bytes are all VideoByte and audio ones
/// AudioByte, so an output shows whose samples it holds.
/// </summary>
static class Media
{
    internal const Byte VideoByte = 0x11, AudioByte = 0x22;
    internal const Int32 AudioRate = 16000;

    static Byte[] Ascii(String text) { return Encoding.ASCII.GetBytes(text); }
    static Byte[] Ints(params Int32[] values) { return values.SelectMany(BitConverter.GetBytes).ToArray(); }
    static Byte[] Fill(Byte value, Int32 count) { return Enumerable.Repeat(value, count).ToArray(); }

    static Byte[] Chunk(String id, params IEnumerable<Byte[]> parts)
    {
        Byte[] data = parts.SelectMany(p => p).ToArray();
        return [.. Ascii(id), .. Ints(data.Length), .. data, .. new Byte[data.Length & 1]];
    }

    static Byte[] List(String type, params IEnumerable<Byte[]> chunks) { return Chunk("LIST", chunks.Prepend(Ascii(type))); }

    // A stream header with the rate at offset 24, and an 8 kHz 16-bit mono wave format.
    static Byte[] Header(String type, Int32 rate) { return Chunk("strh", Ascii(type), new Byte[16], Ints(1, rate), new Byte[28]); }
    static readonly Byte[] Wave = [1, 0, 1, 0, .. Ints(8000, AudioRate), 2, 0, 16, 0];

    /// <summary>
    /// An AVI of 16x8 video frames at fps, as much audio, and one subtitle sample in a text stream
    /// named by its language. A compression of null is uncompressed RGB.
    /// </summary>
    internal static String Avi(String path, Int32 frames, Int32 fps = 10, Int32 frameBytes = 100, String compression = null, String language = "eng")
    {
        IEnumerable<Byte[]> samples = Enumerable.Range(0, frames).SelectMany(i => new[] { Chunk("00dc", Fill(VideoByte, frameBytes)), Chunk("01wb", Fill(AudioByte, AudioRate / fps)) });
        File.WriteAllBytes(path, Chunk("RIFF", Ascii("AVI "), List("hdrl", Chunk("avih", new Byte[56]),
            List("strl", Header("vids", fps), Chunk("strf", Ints(40, 16, 8, 0x200001), compression == null ? new Byte[4] : Ascii(compression), new Byte[20])),
            List("strl", Header("auds", 8000), Chunk("strf", Wave)), List("strl", Header("txts", 1), Chunk("strn", Ascii(language + "\0")))),
            List("movi", samples.Prepend(Chunk("02tx", Ascii("hi"))))));
        return path;
    }

    /// <summary>
    /// A WAV of 8 kHz 16-bit mono sound, with INFO tags when an artist is given.
    /// </summary>
    internal static String Wav(String path, Int32 seconds, String artist = null, String album = null, String genre = null)
    {
        Byte[] tags = artist == null ? [] : List("INFO", Chunk("IART", Ascii(artist + "\0")), Chunk("IPRD", Ascii(album + "\0")), Chunk("IGNR", Ascii(genre + "\0")));
        File.WriteAllBytes(path, Chunk("RIFF", Ascii("WAVE"), Chunk("fmt ", Wave), Chunk("data", Fill(AudioByte, AudioRate * seconds)), tags));
        return path;
    }

    internal static String Png(String path, Int32 width, Int32 height)
    {
        File.WriteAllBytes(path, [0x89, .. Ascii("PNG\r\n\x1a\n\0\0\0\rIHDR"), .. Ints(width, height).Chunk(4).SelectMany(b => b.Reverse()), 8, 6, 0, 0, 0]);
        return path;
    }

    internal static String Bmp(String path, Int32 width, Int32 height)
    {
        File.WriteAllBytes(path, [.. Ascii("BM"), .. new Byte[16], .. Ints(width, height, 0x180001)]);
        return path;
    }

    internal static String TempPath(String name) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name); }
}
