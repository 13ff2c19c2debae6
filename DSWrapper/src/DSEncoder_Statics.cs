/*
 * Static helpers that build and tear down a DirectShow filter graph through raw COM pointers.
 * GetPin finds a pin by direction and index; ClearGraphFrom, AddDemux and ConnectPins build on it,
 * and AddDemux also uses AddFilter. A pointer a helper returns carries a reference the caller must
 * Release, while temporary pins and enumerators are released before returning. Status values are
 * tested as HRESULTs, where negative means failure.
 */
using System;

namespace DSWrapper
{
    public partial class DSEncoder
    {
        internal unsafe static IPin* GetFirstPin(IBaseFilter* filter, _PinDirection direction)
        {
            return GetPin(filter, direction, 0);
        }

        /// <summary>
        /// Starts at level 0, so fromFilter itself stays in the graph.
        /// </summary>
        internal unsafe static Int32 ClearGraphFrom(IFilterGraph* filterGraph, IBaseFilter* fromFilter)
        {
            return ClearGraphFrom(filterGraph, fromFilter, 0);
        }

        /// <summary>
        /// The index-th pin of the given direction, or null.
        /// </summary>
        internal unsafe static IPin* GetPin(IBaseFilter* filter, _PinDirection direction, Int32 index)
        {
            // index counts only pins of the wanted direction, because the decrement runs only
            // after the direction matches. For pins in, out, out, asking for output index 1
            // returns the third pin.
            IEnumPins* pins = null;
            IPin* pin = null;
            if (filter == null || filter->EnumPins(&pins) < 0)
                return null;
            while (pins->Next(1, &pin, null) == 0)
            {
                _PinDirection pinDirection;
                pin->QueryDirection(&pinDirection);
                if (pinDirection == direction && index-- == 0)
                    break;
                // Pins that don't match are released here; the pin returned keeps its reference
                // for the caller.
                pin->Release();
                pin = null;
            }
            pins->Release();
            return pin;
        }

        /// <summary>
        /// Removes every filter downstream of fromFilter. level is the depth below the filter the
        /// clearing started from, which (at level 0) stays in the graph.
        /// </summary>
        internal unsafe static Int32 ClearGraphFrom(IFilterGraph* filterGraph, IBaseFilter* fromFilter, Int32 level)
        {
            Int32 hr = 0;
            IPin* pin;
            // The loop stops at the first failed call or when there is no output pin i. For
            // source, demux, decoder in a chain, clearing from the source recurses to the demux at
            // level 1 and the decoder at level 2. It removes the decoder, then the demux, and
            // leaves the source.
            for (Int32 i = 0; hr >= 0 && (pin = GetPin(fromFilter, _PinDirection.PINDIR_OUTPUT, i)) != null; i++)
            {
                IPin* connected = null;
                PIN_INFO info;
                // An unconnected pin fails ConnectedTo and is skipped without changing hr.
                if (pin->ConnectedTo(&connected) >= 0 && (hr = connected->QueryPinInfo(&info)) >= 0)
                {
                    hr = ClearGraphFrom(filterGraph, info.pFilter, level + 1);
                    info.pFilter->Release();
                }
                if (connected != null) connected->Release();
                pin->Release();
            }
            // Removal comes after the recursion, so downstream filters leave the graph before the
            // ones upstream of them.
            if (hr >= 0 && level > 0)
                hr = filterGraph->RemoveFilter(fromFilter);
            return hr;
        }

        /// <summary>
        /// Adds the demultiplexer that takes the source's output and connects the two.
        /// </summary>
        internal unsafe static Int32 AddDemux(IGraphBuilder* graphBuilder, IBaseFilter* source, IBaseFilter** demux)
        {
            Int32 hr = 0;
            IPin* output = GetFirstPin(source, _PinDirection.PINDIR_OUTPUT);
            // Tries each class in order and keeps the first that both adds and connects to the
            // source's first output. A failed try is removed, released and nulled so the next
            // starts fresh. If both fail, the last status is returned.
            foreach (_GUID clsid in new[] { Native.CLSID_AviSplitter, Native.CLSID_WAVEParser })
            {
                if ((hr = AddFilter(graphBuilder, clsid, [], demux)) >= 0 && (hr = ConnectPins(graphBuilder, output, *demux, 0)) >= 0)
                    break;
                if (*demux != null)
                {
                    graphBuilder->RemoveFilter(*demux);
                    (*demux)->Release();
                    *demux = null;
                }
            }
            if (output != null) output->Release();
            return hr;
        }

        /// <summary>
        /// Creates a filter, adds it to the graph and hands it its settings as name, value pairs.
        /// </summary>
        internal static unsafe Int32 AddFilter(IGraphBuilder* graphBuilder, _GUID clsid, Object[] settings, IBaseFilter** filter)
        {
            // settings is a flat array of pairs: each even entry is a name cast to String and the
            // next entry is its value, so ["Bitrate", 128] makes one Write. The filter must expose
            // IPropertyBag even when settings is empty. After a later failure it stays in the
            // graph with *filter set, for the caller to remove.
            IPropertyBag* bag = null;
            Int32 hr = Native.CoCreateInstance(clsid, Native.IID_IBaseFilter, (void**)filter);
            if (hr >= 0)
                hr = graphBuilder->AddFilter(*filter, null);
            if (hr >= 0)
                hr = (*filter)->QueryInterface(Native.IID_IPropertyBag, (void**)&bag);
            for (Int32 i = 0; hr >= 0 && i < settings.Length; i += 2)
                hr = bag->Write((String)settings[i], settings[i + 1]);
            if (bag != null) bag->Release();
            return hr;
        }

        /// <summary>
        /// Connects an output pin to the index-th pin of a filter.
        /// </summary>
        internal static unsafe Int32 ConnectPins(IGraphBuilder* graphBuilder, IPin* output, IBaseFilter* filter, Int32 index)
        {
            // index counts input pins only, as in GetPin.
            IPin* input = GetPin(filter, _PinDirection.PINDIR_INPUT, index);
            Int32 hr = graphBuilder->Connect(output, input);
            if (input != null) input->Release();
            return hr;
        }

        internal static unsafe void Release(IFilterGraph* graph, IBaseFilter* source, IBaseFilter* demux)
        {
            // Released in the order demux, source, graph; null arguments are skipped.
            if (demux != null) demux->Release();
            if (source != null) source->Release();
            if (graph != null) graph->Release();
        }
    }
}
