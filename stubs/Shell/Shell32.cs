// Stand-in for the Windows Shell (Shell32's Shell, Folder and FolderItem) as far as MediaFile calls it: the
// details columns, numbered by MediaFile's OS-version switch, that hold a WAV or AVI file's length, a WAV
// file's artist, album and genre tags, and a PNG or BMP image's size; any other column is empty.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Shell32
{
    internal class Shell
    {
        internal Folder NameSpace(Object folder) { return new Folder((String)folder); }
    }

    internal class FolderItem
    {
        internal String Path;
    }

    internal class Folder
    {
        String m_path;

        internal Folder(String path) { m_path = path; }

        internal FolderItem ParseName(String name)
        {
            String path = Path.Combine(m_path, name);
            return File.Exists(path) ? new FolderItem { Path = path } : null;
        }

        /// <summary>
        /// A null item gives an empty string here; the Shell instead returns the column's heading
        /// for a null item.
        /// </summary>
        internal String GetDetailsOf(Object item, Int32 column)
        {
            Version version = Environment.OSVersion.Version;
            Boolean old = version.Major < 6, early = !old && version.Minor < 2;
            Dictionary<Int32, String> details = new Dictionary<Int32, String>();
            String text;
            if (item == null)
                return String.Empty;
            using (FileStream stream = File.OpenRead(((FolderItem)item).Path))
            {
                Byte[] head = new BinaryReader(stream).ReadBytes(26);
                Boolean png = head.Length == 26 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G', bmp = head.Length == 26 && head[0] == 'B' && head[1] == 'M';
                Int32 width = png ? BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)) : bmp ? BitConverter.ToInt32(head, 18) : 0;
                Int32 height = png ? BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)) : bmp ? Math.Abs(BitConverter.ToInt32(head, 22)) : 0;
                if (width > 0)
                {
                    details[old ? 27 : early ? 162 : 167] = width + " pixels";
                    details[old ? 28 : early ? 164 : 165] = height + " pixels";
                }
                else
                {
                    try
                    {
                        RiffFile riff = new RiffFile(stream);
                        details[old ? 21 : 27] = TimeSpan.FromTicks(riff.Duration).ToString(@"hh\:mm\:ss");
                        foreach ((String tag, Int32 tagColumn) in new[] { ("IART", old ? 16 : 20), ("IPRD", old ? 17 : 14), ("IGNR", old ? 20 : 16) })
                            if (riff.Form == "WAVE" && riff.Info.TryGetValue(tag, out text))
                                details[tagColumn] = text;
                    }
                    catch (InvalidDataException)
                    {
                    }
                }
            }
            return details.TryGetValue(column, out text) ? text : String.Empty;
        }
    }
}
