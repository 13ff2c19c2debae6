/*
 * Video pin with its frame size; MediaFile builds its resolution string from Width and Height.
 */
using System;

namespace DSWrapper
{
    public class PinVideoItem : PinInfoItem
    {
        Int32 m_width;
        Int32 m_height;
        public Int32 Width { get { return m_width; } }
        public Int32 Height { get { return m_height; } }

        /// <summary>
        /// A selected 1920x1080 pin at index 0 prints "Video pin (0) - True - 1920x1080".
        /// </summary>
        public override String ToString() { return string.Format("{0} - {1}x{2}", base.ToString(), m_width, m_height); }

        internal PinVideoItem(UInt32 index, Int32 selected, Int32 width, Int32 height) : base(index, selected, PinMediaType.Video) { m_width = width; m_height = height; }
    }
}
