/*
 * Runs the same input file through both libraries in turn, each writing an MP4 under args[1]. Each
 * encoder lists its source pins or streams, sets the output, and attaches the ProgressChange
 * handler before StartEncode. After the encode returns, it prints the written size while the file
 * is still open.
 */
using System;
using System.IO;
using DSWrapper;
using MFWrapper;

// Prints an input file's info, pins and streams, then encodes it with each library into <outdir>.
FileInfo input = new FileInfo(args[0]);
TimeSpan duration;
String resolution;
Console.WriteLine("{0} {1} {2}", MediaFile.GetVideoInfo(input, out duration, out resolution), duration, resolution);

using (DSEncoder encoder = new DSEncoder())
using (FileStream output = File.Create(Path.Combine(args[1], "ds.mp4")))
{
    encoder.SetInput(input.FullName);
    foreach (PinInfoItem pin in encoder.SourcePins)
        Console.WriteLine(pin);
    encoder.SetOutput(output, DSWrapper.ContainerType.MP4(0, 0, BitrateMode.CBR, 1000000, 80, 25, false, null, true, 128000));
    encoder.ProgressChange += (s, e) => Console.WriteLine("DSEncoder {0:P0}", e.Progress);
    encoder.StartEncode();
    Console.WriteLine("ds.mp4: {0} bytes", output.Length);
}

using (MFEncoder encoder = new MFEncoder())
using (FileStream output = File.Create(Path.Combine(args[1], "mf.mp4")))
{
    encoder.SetInput(input.FullName);
    foreach (StreamInfoItem stream in encoder.SourceStreams)
        Console.WriteLine(stream);
    encoder.SetOutput(output, MFWrapper.ContainerType.MF_MP4, null, null);
    encoder.ProgressChange += (s, e) => Console.WriteLine("MFEncoder {0:P0}", e.Progress);
    encoder.StartEncode();
    Console.WriteLine("mf.mp4: {0} bytes", output.Length);
}
