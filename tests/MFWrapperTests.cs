/*
 * Tests the encoder wrapper by transcoding small generated AVI files into an in-memory MP4 and
 * counting the marker bytes that each stream's samples carry. A shared helper opens the input and
 * lets each test adjust the encoder between SetInput and SetOutput. It then encodes with fixed
 * H.264 and AAC settings. Other checks cover how source streams are listed, and which inputs or
 * call orders raise MFException.
 */
using System;
using System.IO;
using System.Linq;
using MFWrapper;
using Xunit;

public class MFWrapperTests
{
    static Byte[] Transcode(String input, Action<MFEncoder> prepare = null, Int64 start = 0, Int64 end = 0)
    {
        using (MFEncoder encoder = new MFEncoder())
        {
            MemoryStream output = new MemoryStream();
            encoder.SetInput(input);
            // The hook runs after SetInput, so SourceStreams is filled and any stream selection or
            // event handler is in place before output is set.
            prepare?.Invoke(encoder);
            encoder.SetOutput(output, ContainerType.MF_MP4, new VideoStream(VideoFormat.H264, 16, 8, 10, 1, InterlaceMode.Progressive, 100000),
                new AudioStream(AudioFormat.AAC, 1, 8000, 64000), start, end);
            encoder.StartEncode();
            // The bytes are read as soon as StartEncode returns, so the helper expects the encode
            // to have finished by then.
            return output.ToArray();
        }
    }

    [Fact]
    public void SetInput_ListsTheStreamsOfAFileOrStream()
    {
        String avi = Media.Avi(Media.TempPath("in.avi"), 10);
        using (MFEncoder encoder = new MFEncoder())
        {
            foreach (Action open in new Action[] { () => encoder.SetInput(avi), () => encoder.SetInput(new MemoryStream(File.ReadAllBytes(avi))) })
            {
                open();
                StreamInfoItem[] streams = encoder.SourceStreams.ToArray();
                // The AVI's text stream is expected to be reported as Unknown.
                Assert.Equal(new[] { StreamMediaType.Video, StreamMediaType.Audio, StreamMediaType.Unknown }, streams.Select(s => s.MediaType));
                Assert.Equal((16u, 8u, 10u, 1u), (streams[0].Video.Width, streams[0].Video.Height, streams[0].Video.Numerator, streams[0].Video.Denominator));
                Assert.Equal((1u, 8000u), (streams[1].Audio.NumChannels, streams[1].Audio.SampleRate));
                Assert.StartsWith("Video stream (0) - True - 16x8 - 10 fps", streams[0].ToString());
            }
            encoder.SetInput(Media.Wav(Media.TempPath("in.wav"), 1));
            Assert.Equal(StreamMediaType.Audio, Assert.Single(encoder.SourceStreams).MediaType);
            // No output was set on this encoder before encoding.
            Assert.Throws<MFException>(() => encoder.StartEncode());
            Assert.Throws<MFException>(() => encoder.SetInput(Media.Png(Media.TempPath("a.png"), 1, 1)));
        }
    }

    [Fact]
    public void StartEncode_WritesTheSelectedStreamsInsideTheRange()
    {
        String avi = Media.Avi(Media.TempPath("in.avi"), 10);
        Double progress = 0;
        Byte[] all = Transcode(avi, e => e.ProgressChange += (s, a) => progress = a.Progress);
        // Ten frames of 100 video bytes and ten chunks of 1600 audio bytes give 1000 and 16000;
        // the length check leaves room for no other bytes.
        Assert.Equal((1000, Media.AudioRate, 1000 + Media.AudioRate, 1.0), (all.Count(b => b == Media.VideoByte), all.Count(b => b == Media.AudioByte), all.Length, progress));
        Assert.Equal((1000, 0), DSWrapperTests.Counts(Transcode(avi, e => e.SourceStreams.First(s => s.MediaType == StreamMediaType.Audio).IsSelected = false)));
        // This is three frames: 300 video bytes and 3 × 1600 = 4800 audio bytes.
        Assert.Equal((300, 3 * Media.AudioRate / 10), DSWrapperTests.Counts(Transcode(avi, null, 2000000, 5000000)));

        Int32 events = 0;
        Byte[] stopped = Transcode(avi, e => e.ProgressChange += (s, a) => { if (++events == 3) e.StopEncode(); });
        // Stopping on the third event leaves 2 × 100 + 1600 = 1800 bytes.
        Assert.Equal((3, 2 * 100 + Media.AudioRate / 10), (events, stopped.Length));
    }

    [Fact]
    public void StartEncode_FailsOnVideoWithNoUncompressedFormat_AndAfterDispose()
    {
        Assert.Throws<MFException>(() => Transcode(Media.Avi(Media.TempPath("in.avi"), 10, compression: "MJPG")));
        MFEncoder encoder = new MFEncoder();
        encoder.SetInput(Media.Avi(Media.TempPath("in.avi"), 10));
        encoder.SetOutput(new MemoryStream(), ContainerType.MF_MP4, null, null);
        encoder.Dispose();
        Assert.Throws<MFException>(() => encoder.StartEncode());
    }
}
