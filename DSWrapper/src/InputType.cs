/*
 * Base and factories for capture sources; each subclass supplies its source filter through
 * GetInputFilter. Desktop rejects a zero frame rate, while Webcam passes its device names through
 * unchecked.
 */
using System;
using System.Collections.Generic;

namespace DSWrapper
{
    public abstract class InputType
    {
        internal abstract unsafe Int32 GetInputFilter(IBaseFilter** inputFilter);

        public static InputType Desktop(UInt32 fps)
        {
            if (fps == 0)
                throw new DSException("Desktop - frame rate must be specified", 0);

            return new DesktopInput(fps);
        }

        public static InputType Webcam(String videoName, String audioName)
        {
            return new WebcamInput(videoName, audioName);
        }

        internal InputType()
        {
        }
    }

    internal class InputDictionary : Dictionary<String, IntPtr>
    {
    }
}
