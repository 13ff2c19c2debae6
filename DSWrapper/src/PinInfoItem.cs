/*
 * Describes one source pin: its index, media type and selection state, which callers may change
 * through IsSelected.
 */
using System;

namespace DSWrapper
{
    public class PinInfoItem
    {
        PinMediaType m_mediaType;
        Int32 m_selected;
        UInt32 m_index;

        public UInt32 Index { get { return m_index; } }
        public PinMediaType MediaType { get { return m_mediaType; } }
        /// <summary>
        /// The stored Int32 reads as true when nonzero and is written back as 1 or 0.
        /// </summary>
        public Boolean IsSelected { get { return m_selected != 0; } set { m_selected = value ? 1 : 0; } }
        /// <summary>
        /// For example, a selected video pin at index 0 prints "Video pin (0) - True".
        /// </summary>
        public override String ToString() { return string.Format("{0} pin ({1}) - {2}", m_mediaType, m_index, m_selected != 0); }

        internal PinInfoItem(UInt32 index, Int32 selected, PinMediaType mediaType) { m_mediaType = mediaType; m_selected = selected; m_index = index; }

    }
}
