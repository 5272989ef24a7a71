// Stand-in for DirectShow's filter graph, capture graph builder and COM registry on machines that
// have none of them. Run pushes the input through the connected filters at once, and
// WaitForCompletion tells how that ended. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
  public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEvent
  {
    internal List<Filter> filters = new List<Filter> ();
    private EventCode code;

    public int AddFilter (IBaseFilter filter, string name)
    {
      filters.Add ((Filter)filter);
      return 0;
    }

    public int RemoveFilter (IBaseFilter filter)
    {
      filters.Remove ((Filter)filter);
      return 0;
    }

    public int EnumFilters (out IEnumFilters enumFilters)
    {
      enumFilters = new ItemEnum (filters);
      return 0;
    }

    public int AddSourceFilter (string fileName, string filterName, out IBaseFilter filter)
    {
      filter = null;
      if (!File.Exists (fileName))
        return DsError.E_FILENOTFOUND;
      filter = new FileSource (fileName);
      return AddFilter (filter, filterName);
    }

    /// <summary>
    /// Runs the whole graph to its end: each source's data goes through the filters downstream of
    /// it, and the last one writes the output file. As in DirectShow, a failure while the data
    /// flows does not fail Run: it ends the graph with an error abort.
    /// </summary>
    public int Run ()
    {
      foreach (Filter filter in filters)
        if ((filter.hasInput && filter.input == null) || (filter.hasOutput && filter.output == null))
          return DsError.VFW_E_NOT_CONNECTED;
      code = EventCode.Complete;
      try
      {
        foreach (Filter source in filters.FindAll (f => !f.hasInput))
        {
          object data = null;
          for (Filter filter = source; filter != null; filter = filter.output)
            data = filter.Process (data);
        }
      }
      catch (Exception)
      {
        code = EventCode.ErrorAbort;
      }
      return 0;
    }

    public int Stop ()
    {
      return 0;
    }

    /// <summary>
    /// Run has finished by the time it returns, so this tells how it ended.
    /// </summary>
    public int WaitForCompletion (int timeout, out EventCode code)
    {
      code = this.code;
      return 0;
    }
  }

  public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
  {
    private FilterGraph graph;

    public int SetFiltergraph (IGraphBuilder graph)
    {
      this.graph = (FilterGraph)graph;
      return 0;
    }

    /// <summary>
    /// Connects the source's output to the renderer's input. A .ogg file goes through an Ogg
    /// splitter of the graph, as on Windows, which has none of its own.
    /// </summary>
    public int RenderStream (Guid? category, Guid? mediaType, object source, IBaseFilter compressor, IBaseFilter renderer)
    {
      Filter from = source as Filter;
      Filter to = renderer as Filter;
      if (!graph.filters.Contains (from) || !graph.filters.Contains (to))
        return DsError.E_INVALIDARG;
      if (from.output != null)
        return DsError.VFW_E_ALREADY_CONNECTED;
      if ((mediaType != null && mediaType != from.majorType) || !to.Accepts (from))
        return DsError.VFW_E_CANNOT_CONNECT;
      FileSource file = from as FileSource;
      if (file != null && file.fileName.ToLowerInvariant ().EndsWith (".ogg"))
      {
        Filter splitter = graph.filters.Find (f => f is OggSplitter && f.input == null);
        if (splitter == null)
          return DsError.VFW_E_CANNOT_CONNECT;
        Connect (from, splitter);
        from = splitter;
      }
      Connect (from, to);
      return 0;
    }

    private static void Connect (Filter from, Filter to)
    {
      from.output = to;
      to.input = from;
    }
  }

  /// <summary>
  /// Enumerates filters or pins; Next returns 1 (S_FALSE) when fewer than asked for are left.
  /// </summary>
  internal class ItemEnum : IEnumFilters, IEnumPins
  {
    private object[] items;
    private int next;

    public ItemEnum (IEnumerable<object> items)
    {
      this.items = items.ToArray ();
    }

    public int Next (int count, IBaseFilter[] filters, IntPtr fetched)
    {
      return Fetch (count, filters, fetched);
    }

    public int Next (int count, IPin[] pins, IntPtr fetched)
    {
      return Fetch (count, pins, fetched);
    }

    private int Fetch (int count, object[] into, IntPtr fetched)
    {
      int n = 0;
      for (; n < count && next < items.Length; n++)
        into[n] = items[next++];
      if (fetched != IntPtr.Zero)
        Marshal.WriteInt32 (fetched, n);
      return n == count ? 0 : 1;
    }
  }

  /// <summary>
  /// Stand-in for the COM registry: the stand-in filters carry their CLSIDs as [Guid].
  /// </summary>
  public static class ComRegistry
  {
    public static Type GetTypeFromCLSID (Guid clsid)
    {
      return Registered (Array.Find (typeof (ComRegistry).Assembly.GetTypes (),
        t => t.IsDefined (typeof (GuidAttribute), false) && t.GUID == clsid));
    }

    public static Type GetTypeFromDisplayName (string displayName)
    {
      return Registered (displayName == Ac3Codec.DisplayName ? typeof (Ac3Codec) : null);
    }

    private static Type Registered (Type type)
    {
      if (type == null)
        DsError.ThrowExceptionForHR (DsError.REGDB_E_CLASSNOTREG);
      return type;
    }
  }
}
