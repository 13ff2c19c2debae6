/*
 * Builds a capture input from two named devices. GetDevices enumerates one device category into a
 * dictionary of filter pointers keyed by device name. GetInputFilter looks up both names and
 * combines the two filters into one source. It then releases every enumerated device, used or not.
 */
using System;
using System.Linq;

namespace DSWrapper
{
    /// <summary>
    /// Captures a video and an audio device, found by their names.
    /// </summary>
    internal class WebcamInput : InputType
    {
        String m_videoName;
        String m_audioName;

        internal WebcamInput(String videoName, String audioName)
        {
            m_videoName = videoName;
            m_audioName = audioName;
        }

        /// <summary>
        /// One source filter with both devices' pins; VFW_E_NOT_FOUND for a name no device has.
        /// </summary>
        internal override unsafe Int32 GetInputFilter(IBaseFilter** inputFilter)
        {
            InputDictionary video = GetDevices(Native.CLSID_VideoInputDeviceCategory);
            InputDictionary audio = GetDevices(Native.CLSID_AudioInputDeviceCategory);
            IntPtr videoDevice, audioDevice;
            // Both names must be found. The audio lookup runs only after the video lookup
            // succeeds, which is why audioDevice is definitely assigned only in the true branch.
            Int32 hr = video.TryGetValue(m_videoName, out videoDevice) && audio.TryGetValue(m_audioName, out audioDevice)
                ? Native.CreateCaptureSource((IBaseFilter*)videoDevice, (IBaseFilter*)audioDevice, inputFilter)
                : Native.VFW_E_NOT_FOUND;
            foreach (IntPtr device in video.Values.Concat(audio.Values))
                ((IBaseFilter*)device)->Release();
            return hr;
        }

        static unsafe InputDictionary GetDevices(_GUID category)
        {
            InputDictionary devices = new InputDictionary();
            IBaseFilter* device;
            // EnumDevices returns 0 while a device exists at index i; any other value ends the
            // loop.
            for (UInt32 i = 0; Native.EnumDevices(category, i, &device) == 0; i++)
            {
                FILTER_INFO info;
                device->QueryFilterInfo(&info);
                devices[new String(info.achName)] = (IntPtr)device;
            }
            return devices;
        }
    }
}
