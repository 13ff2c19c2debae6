using System;

namespace DSWrapper
{
    public partial class DSEncoder
    {
        /// <summary>
        /// Index 0 selects the first pin in the given direction.
        /// </summary>
        internal unsafe static IPin* GetFirstPin(IBaseFilter* filter, _PinDirection direction)
        {
            return DSEncoder.GetPin(filter, direction, 0);
        }

        /// <summary>
        /// Passes 0 as the third argument of the full overload.
        /// </summary>
        internal unsafe static Int32 ClearGraphFrom(IFilterGraph* filterGraph, IBaseFilter* fromFilter)
        {
            return DSEncoder.ClearGraphFrom(filterGraph, fromFilter, 0);
        }
    }
}
