using System;
using System.IO;

namespace DSWrapper
{
    public partial class MediaFile
    {
        /// <summary>
        /// The text that the Shell shows in a details column for the file, or defaultValue when the
        /// text is empty or the file can't be read.
        /// </summary>
        static String GetValue(FileInfo file, Int32 column, String defaultValue)
        {
            try
            {
                Shell32.Folder folder = new Shell32.Shell().NameSpace(file.DirectoryName);
                String value = folder.GetDetailsOf(folder.ParseName(file.Name), column);
                return String.IsNullOrEmpty(value) ? defaultValue : value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
