/*
 * Supplies the desktop-capture source filter. It creates the filter, then writes the constructor's
 * frame rate under "FrameRate" through its property bag. The filter pointer stays in *inputFilter
 * even when the bag step fails, and the first failing HRESULT is returned.
 */
using System;

namespace DSWrapper
{
    /// <summary>
    /// Captures the desktop at a frame rate.
    /// </summary>
    internal class DesktopInput : InputType
    {
        UInt32 m_fps;

        internal DesktopInput(UInt32 fps)
        {
            m_fps = fps;
        }

        internal override unsafe Int32 GetInputFilter(IBaseFilter** inputFilter)
        {
            IPropertyBag* bag = null;
            Int32 hr = Native.CoCreateInstance(Native.CLSID_DesktopSource, Native.IID_IBaseFilter, (void**)inputFilter);
            if (hr >= 0)
                hr = (*inputFilter)->QueryInterface(Native.IID_IPropertyBag, (void**)&bag);
            if (hr >= 0)
                hr = bag->Write("FrameRate", m_fps);
            if (bag != null) bag->Release();
            return hr;
        }
    }
}
