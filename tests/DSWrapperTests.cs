/*
 * xUnit tests that drive the DSWrapper classes (DSEncoder, DSPlayer, MediaFile, ContainerType,
 * DSBufferedStream) against generated AVI, WAV, PNG and BMP files from Media. Encode runs one file
 * through an encoder into memory, and Counts tallies the output bytes equal to Media.VideoByte and
 * Media.AudioByte, so a test can check how much of each stream got through. The
 * DSHOW_STANDIN_MPEG2 environment variable is process-wide state: one test sets it and always
 * clears it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DSWrapper;
using Xunit;

public class DSWrapperTests
{
    /// <summary>
    /// The order matters: prepare runs after SetInput, so the source pins already exist and can be
    /// deselected, and before SetOutput and StartEncode. The output is read as soon as StartEncode
    /// returns, so these tests expect it to block until encoding ends. start and end are in 100-ns
    /// ticks: 2000000 is 0.2 s.
    /// </summary>
    internal static Byte[] Encode(String input, ContainerType container, Action<DSEncoder> prepare = null, Int64 start = 0, Int64 end = 0)
    {
        using (DSEncoder encoder = new DSEncoder())
        {
            MemoryStream output = new MemoryStream();
            encoder.SetInput(input);
            prepare?.Invoke(encoder);
            encoder.SetOutput(output, container, start, end);
            encoder.StartEncode();
            return output.ToArray();
        }
    }

    internal static (Int32, Int32) Counts(Byte[] output) { return (output.Count(b => b == Media.VideoByte), output.Count(b => b == Media.AudioByte)); }

    static ContainerType Mp4() { return ContainerType.MP4(16, 8, BitrateMode.CBR, 1000, 50, 10, true, null, false, 128); }

    [Fact]
    public void Wmv_RejectsZeroResolutionFirst_ThenEachZeroValue()
    {
        // Each case fixes one more value than the case before, so the first zero left decides the
        // message. The first case has height, bitrates and FPS all zero and still expects
        // "resolution", so the resolution is checked first. Every rejection carries a Result of 0.
        foreach ((String message, UInt32 height, UInt32 vidBitrate, UInt32 fps) in new[] { ("resolution", 0u, 0u, 0u), ("video bitrate", 8u, 0u, 0u), ("FPS", 8u, 1000u, 0u), ("audio bitrate", 8u, 1000u, 10u) })
        {
            DSException e = Assert.Throws<DSException>(() => ContainerType.WMV(16, height, WMVideoSubtype.WMV3, vidBitrate, 50, fps, false, null, 0));
            Assert.Equal((true, 0), (e.Message.Contains(message), e.Result));
        }
    }

    // The MPEG-2 factories fall back to HMC until the stand-in's MPEG-2 encoder is switched on.
    [Fact]
    public void EachContainer_EncodesTheStreamsItsFormatCarries()
    {
        String avi = Media.Avi(Media.TempPath("in.avi"), 10);
        Func<ContainerType>[] mpeg2 = {
            () => ContainerType.MPEG2_PS(16, 8, BitrateMode.CBR, 1000, 50, 10, ScanType.Progressive, false, null, false, MpaLayer.Layer2, 128),
            () => ContainerType.MPEG2_TS(16, 8, BitrateMode.CBR, 1000, 50, 10, ScanType.Progressive, false, null, false, MpaLayer.Layer2, 128) };
        Func<ContainerType>[] video = mpeg2.Concat(new Func<ContainerType>[] {
            () => ContainerType.WEBM_TS(16, 8, BitrateMode.VBR, 1000, 50, 10, false, null, true, 128),
            () => ContainerType.WMV(16, 8, WMVideoSubtype.WVC1, 1000, 50, 10, false, null, 128),
            () => ContainerType.AVI(16, 8, BitrateMode.CBR, 1000, 50, 10, ScanType.Interlaced, false, null, false, 128) }).ToArray();
        try
        {
            // With the variable unset, both MPEG-2 factories fall back to ContainerHMC.
            Assert.Equal(new[] { "ContainerHMC", "ContainerHMC" }, mpeg2.Select(f => f().GetType().Name));
            Environment.SetEnvironmentVariable("DSHOW_STANDIN_MPEG2", "1");
            Assert.Equal(new[] { "ContainerMPEG2_PS", "ContainerMPEG2_TS" }, mpeg2.Select(f => f().GetType().Name));
            // A 10-unit AVI gives 1000 video marker bytes and Media.AudioRate audio marker bytes
            // through every video container.
            foreach (Func<ContainerType> create in video)
                Assert.Equal((1000, Media.AudioRate), Counts(Encode(avi, create())));
            // MP3 carries only audio, so no video bytes reach the output.
            Assert.Equal((0, Media.AudioRate), Counts(Encode(avi, ContainerType.MP3(BitrateMode.CBR, 128, 50))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DSHOW_STANDIN_MPEG2", null);
        }
        // The factories read the variable on each call, so clearing it brings back the fallback
        // right away.
        Assert.Equal("ContainerHMC", mpeg2[0]().GetType().Name);
    }

    [Fact]
    public void SetInput_ListsThePinsOfAFile_AndGetVideoInfoReadsThem()
    {
        using (DSEncoder encoder = new DSEncoder())
        {
            encoder.SetInput(Media.Avi(Media.TempPath("in.avi"), 10, language: "deu"));
            PinInfoItem[] pins = encoder.SourcePins.ToArray();
            // One pin per stream, in file order. The "deu" language given to Media.Avi comes back
            // as the subtitle pin's LangName.
            Assert.Equal(new[] { PinMediaType.Video, PinMediaType.Audio, PinMediaType.Subtitle }, pins.Select(p => p.MediaType));
            Assert.Equal((16, 8, "deu"), (((PinVideoItem)pins[0]).Width, ((PinVideoItem)pins[0]).Height, ((PinSubtitleItem)pins[2]).LangName));
            encoder.SetInput(Media.Wav(Media.TempPath("in.wav"), 1));
            Assert.Equal(PinMediaType.Audio, Assert.Single(encoder.SourcePins).MediaType);
            // A PNG is not a file the input accepts, so SetInput throws a DSException.
            Assert.Throws<DSException>(() => encoder.SetInput(Media.Png(Media.TempPath("a.png"), 1, 1)));
            // A missing file also throws, and the exception's Result is expected to carry a
            // non-zero code.
            Assert.NotEqual(0, Assert.Throws<DSException>(() => encoder.SetInput(Media.TempPath("missing.avi"))).Result);
        }

        TimeSpan duration;
        String resolution;
        // Worked cases: an AVI of 25 units is 2.5 s at 16x8. A 3 s WAV succeeds but reports "0x0".
        // A missing file returns false with a zero duration and "0x0".
        foreach ((String file, Boolean ok, Double seconds, String size) in new[] { (Media.Avi(Media.TempPath("in.avi"), 25), true, 2.5, "16x8"),
            (Media.Wav(Media.TempPath("in.wav"), 3), true, 3, "0x0"), (Media.TempPath("missing.avi"), false, 0, "0x0") })
            Assert.Equal((ok, TimeSpan.FromSeconds(seconds), size), (MediaFile.GetVideoInfo(new FileInfo(file), out duration, out resolution), duration, resolution));
    }

    [Fact]
    public void StartEncode_WritesTheSelectedPinsInsideTheRange()
    {
        String avi = Media.Avi(Media.TempPath("in.avi"), 10);
        Double progress = 0;
        Byte[] all = Encode(avi, Mp4(), e => e.ProgressChange += (s, a) => progress = a.Progress);
        // The expected length is the marker bytes plus 2 bytes that are neither kind. Progress
        // must end at exactly 1.0.
        Assert.Equal((1000, Media.AudioRate, 1000 + Media.AudioRate + 2, 1.0), (all.Count(b => b == Media.VideoByte), all.Count(b => b == Media.AudioByte), all.Length, progress));
        // Setting IsSelected to false on the audio pin before SetOutput drops every audio byte and
        // keeps all 1000 video bytes.
        Assert.Equal((1000, 0), Counts(Encode(avi, Mp4(), e => e.SourcePins.First(p => p.MediaType == PinMediaType.Audio).IsSelected = false)));
        // Samples at 0.2, 0.3 and 0.4 s fall inside [0.2 s, 0.5 s).
        Assert.Equal((300, 3 * Media.AudioRate / 10), Counts(Encode(avi, Mp4(), null, 2000000, 5000000)));

        Int32 events = 0;
        // Calling StopEncode inside the first progress event should leave exactly one event and an
        // empty output. So stopping there ends the run before any sample is written.
        Byte[] stopped = Encode(avi, Mp4(), e => e.ProgressChange += (s, a) => { events++; e.StopEncode(); });
        Assert.Equal((1, 0), (events, stopped.Length));

        using (DSEncoder encoder = new DSEncoder())
        {
            encoder.SetInput(avi);
            // StartEncode without a prior SetOutput throws.
            Assert.Throws<DSException>(() => encoder.StartEncode());
        }
    }

    [Fact]
    public void CaptureInputs_EncodeUntilStopped()
    {
        foreach ((InputType input, Int32 frameBytes) in new[] { (InputType.Desktop(10), 320 * 240 * 4), (InputType.Webcam("Stand-in Camera", "Stand-in Microphone"), 1) })
        {
            using (DSEncoder encoder = new DSEncoder())
            {
                MemoryStream output = new MemoryStream();
                Int32 events = 0;
                encoder.SetInput(input);
                encoder.SetOutput(output, ContainerType.AVI(0, 0, BitrateMode.CBR, 1000, 50, 10, ScanType.Progressive, false, null, false, 128));
                // Live inputs never run out of samples, so stopping on the fourth progress event
                // is the only way StartEncode returns.
                encoder.ProgressChange += (s, a) => { if (++events == 4) encoder.StopEncode(); };
                encoder.StartEncode();
                Assert.True(output.Length > 0 && output.Length % frameBytes == 0);
            }
        }
        using (DSEncoder encoder = new DSEncoder())
            Assert.NotEqual(0, Assert.Throws<DSException>(() => encoder.SetInput(InputType.Webcam("No Such Camera", "Stand-in Microphone"))).Result);
    }

    [Fact]
    public void ShellDetails_ReadTagsLengthAndImageSize()
    {
        FileInfo tagged = new FileInfo(Media.Wav(Media.TempPath("tagged.wav"), 5, "The Artist", "The Album", "Jazz"));
        FileInfo untagged = new FileInfo(Media.Wav(Media.TempPath("plain.wav"), 1));
        // A 0x0 BMP saved under a .txt name is neither a sized image nor a RIFF file. The test
        // expects "0x0" and a failed duration for it.
        FileInfo neither = new FileInfo(Media.Bmp(Media.TempPath("a.txt"), 0, 0));
        TimeSpan duration;
        // Artist, album and genre come from the WAV file's IART, IPRD and IGNR tags. An untagged
        // file gives empty strings.
        Assert.Equal(("The Artist", "The Album", "Jazz"), (MediaFile.GetAudioArtist(tagged), MediaFile.GetAudioAlbum(tagged), MediaFile.GetAudioGenre(tagged)));
        Assert.Equal((true, TimeSpan.FromSeconds(5)), (MediaFile.GetAudioDuration(tagged, out duration), duration));
        Assert.Equal(("", "", ""), (MediaFile.GetAudioArtist(untagged), MediaFile.GetAudioAlbum(untagged), MediaFile.GetAudioGenre(untagged)));
        Assert.Equal("640x480", MediaFile.GetImageResolution(new FileInfo(Media.Png(Media.TempPath("a.png"), 640, 480))));
        Assert.Equal("32x16", MediaFile.GetImageResolution(new FileInfo(Media.Bmp(Media.TempPath("a.bmp"), 32, 16))));
        Assert.Equal(("0x0", false), (MediaFile.GetImageResolution(neither), MediaFile.GetAudioDuration(neither, out duration)));
    }

    /// <summary>
    /// Counts every byte read. Interlocked is used because the player reads on another thread while
    /// the test polls the count.
    /// </summary>
    class CountingStream : MemoryStream
    {
        internal Int64 BytesRead;
        public CountingStream(Byte[] data) : base(data) { }
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            Int32 read = base.Read(buffer, offset, count);
            Interlocked.Add(ref BytesRead, read);
            return read;
        }
    }

    [Fact]
    public void Play_ReadsTheStreamToItsEnd_UntilDisposed()
    {
        Byte[] avi = File.ReadAllBytes(Media.Avi(Media.TempPath("in.avi"), 20));
        // Each unit of the file holds 100 video bytes and Media.AudioRate / 10 audio bytes: 20
        // units give 2000 + 2 * AudioRate sample bytes. Reading at least that many means the
        // player reached the end.
        Int64 samples = 20 * (100 + Media.AudioRate / 10);
        CountingStream whole = new CountingStream(avi), half = new CountingStream(avi);
        using (DSPlayer player = DSPlayer.Play(whole))
        {
            // The 20-unit file lasts 2 s and the player paces reads to the time stamps. So 0.6 s
            // in, fewer than the sample bytes have been read, and by 2.6 s all of them have.
            Thread.Sleep(600);
            Assert.True(Interlocked.Read(ref whole.BytesRead) < samples);
            Thread.Sleep(2000);
            Assert.True(Interlocked.Read(ref whole.BytesRead) >= samples);
        }

        DSPlayer stopped = DSPlayer.Play(half);
        Thread.Sleep(1000);
        stopped.Dispose();
        // After Dispose no further bytes are read in the next 0.5 s. The count stays below the
        // full file, and the stream passed to Play has been closed.
        Int64 read = Interlocked.Read(ref half.BytesRead);
        Thread.Sleep(500);
        Assert.Equal((read, true, false), (Interlocked.Read(ref half.BytesRead), read < samples, half.CanRead));
        // 100 zero bytes are not a playable stream, so Play throws.
        Assert.Throws<DSException>(() => DSPlayer.Play(new MemoryStream(new Byte[100])));
    }

    [Fact]
    public void BufferedStream_BuffersWrites_AndSeeksInsideTheBuffer()
    {
        MemoryStream inner = new MemoryStream();
        // A 4-byte buffer. The first 3 bytes stay buffered, so inner is still empty. After 7 more
        // bytes, two full blocks (8 bytes) have reached inner and bytes 9 and 10 remain buffered,
        // while Position and Length already count all 10.
        DSBufferedStream stream = new DSBufferedStream(inner, 4);
        stream.Write(new Byte[] { 1, 2, 3 }, 0, 3);
        Assert.Equal((0L, 3L, 3L), (inner.Length, stream.Position, stream.Length));
        stream.Write(new Byte[] { 4, 5, 6, 7, 8, 9, 10 }, 0, 7);
        Assert.Equal((8L, 10L, 10L), (inner.Length, stream.Position, stream.Length));

        // Position 9 is inside the buffer: reading and writing there touch only buffered bytes.
        Byte[] read = new Byte[2];
        stream.Seek(-1, SeekOrigin.Current);
        // From position 9 only one byte is left before the end at 10, so Read returns 1 although 2
        // were asked for.
        Assert.Equal((1, (Byte)10), (stream.Read(read, 0, 2), read[0]));
        stream.Seek(9, SeekOrigin.Begin);
        stream.Write(new Byte[] { 99 }, 0, 1);
        // Writing 99 at position 9 replaces the buffered byte 10. inner keeps its 8 bytes until
        // Flush writes the buffer out.
        Assert.Equal(8L, inner.Length);
        stream.Flush();
        Assert.Equal(new Byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 99 }, inner.ToArray());
        Assert.Equal((10L, 10L), (stream.Position, stream.Length));
    }
}
