/*
 * Static helpers that read media metadata; no instance can be made because the constructor is
 * private. GetVideoInfo opens the file with a DSEncoder to get the duration and the size of the
 * first video pin. The audio and image helpers read values through GetValue, using numeric indexes
 * chosen by the Windows major version (and, for images, the minor version).
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DSWrapper
{
    public partial class MediaFile
    {
        private MediaFile()
        {
        }
        public static Boolean GetVideoInfo(FileInfo file, out TimeSpan duration, out String resolution)
        {
            try
            {
                using (DSEncoder encoder = new DSEncoder())
                {
                    // The second argument asks for a seekable demultiplexer, as GetDuration needs.
                    encoder.SetInput(file.FullName, true);
                    // The value from GetDuration is taken as milliseconds.
                    duration = TimeSpan.FromMilliseconds(encoder.GetDuration());
                    resolution = "0x0";
                    // Only the first video pin counts. With no video pin the size stays "0x0" and
                    // the call still returns true.
                    foreach (PinInfoItem pinInfo in encoder.SourcePins)
                    {
                        if (pinInfo.MediaType == PinMediaType.Video)
                        {
                            // A video pin that isn't a PinVideoItem throws here, and the catch
                            // turns that into false.
                            Int32 width = ((PinVideoItem)pinInfo).Width;
                            Int32 height = ((PinVideoItem)pinInfo).Height;
                            resolution = width + "x" + height;
                            break;
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure, including opening the file, gives zero duration, "0x0" and false.
                duration = TimeSpan.Zero;
                resolution = "0x0";
                return false;
            }
        }

        public static Boolean GetAudioDuration(FileInfo file, out TimeSpan duration)
        {
            // If the value can't be parsed, TryParse sets duration to zero and returns false.
            return TimeSpan.TryParse(
                Environment.OSVersion.Version.Major < 6 ? GetValue(file, 21, string.Empty) : GetValue(file, 27, string.Empty), out duration);
        }

        public static String GetImageResolution(FileInfo file)
        {
            String height;
            String width;
            // Major version 6 with minor 0 or 1 takes the middle branch, and minor 2 or above
            // takes the last. For example, 6.1 uses the middle indexes and 6.2 the last.
            if (Environment.OSVersion.Version.Major < 6)
            {
                // Keeps only the first run of digits from each value, dropping any surrounding
                // text.
                width = Regex.Match(GetValue(file, 27, "0"), @"\d+").Value;
                height = Regex.Match(GetValue(file, 28, "0"), @"\d+").Value;
            }
            else if (Environment.OSVersion.Version.Minor < 2)
            {
                width = Regex.Match(GetValue(file, 162, "0"), @"\d+").Value;
                height = Regex.Match(GetValue(file, 164, "0"), @"\d+").Value;
            }
            else
            {
                width = Regex.Match(GetValue(file, 167, "0"), @"\d+").Value;
                height = Regex.Match(GetValue(file, 165, "0"), @"\d+").Value;
            }
            return width + "x" + height;
        }

        public static String GetAudioArtist(FileInfo file)
        {
            // The same two indexes serve artist and genre, swapped between the version branches.
            return Environment.OSVersion.Version.Major < 6 ? GetValue(file, 16, string.Empty) : GetValue(file, 20, string.Empty);
        }

        public static String GetAudioGenre(FileInfo file)
        {
            return Environment.OSVersion.Version.Major < 6 ? GetValue(file, 20, string.Empty) : GetValue(file, 16, string.Empty);
        }

        public static String GetAudioAlbum(FileInfo file)
        {
            return Environment.OSVersion.Version.Major < 6 ? GetValue(file, 17, string.Empty) : GetValue(file, 14, string.Empty);
        }
    }
}
