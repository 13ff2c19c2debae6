/*
 * Subtitle pin with a language name: the media type is fixed to Subtitle, and ToString appends " -
 * " and the name to the base text.
 */
using System;

namespace DSWrapper
{
    public class PinSubtitleItem : PinInfoItem
    {
        String m_langName;
        public String LangName { get { return m_langName; } }
        public override String ToString() { return string.Format("{0} - {1}", base.ToString(), m_langName); }

        internal PinSubtitleItem(UInt32 index, Int32 selected, String langName) : base(index, selected, PinMediaType.Subtitle) { m_langName = langName; }
    }
}
