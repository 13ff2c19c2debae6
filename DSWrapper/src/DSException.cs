/*
 * Exception carrying an HRESULT, which appears in the message and is exposed through Result.
 */
using System;

namespace DSWrapper
{
    public class DSException : Exception
    {
        Int32 m_hr;
        public DSException(String message, Int32 hr)
            : base(message) { m_hr = hr; }

        public override String Message
        {
            get
            {
                // x16 pads to 16 hex digits, so an hr of -1 prints as 0x00000000ffffffff.
                return String.Format("{0} HRESULT=0x{1:x16}", base.Message, m_hr);
            }
        }

        public Int32 Result { get { return m_hr; } }
    }
}
