// Stand-in for DirectShowLib and DirectShow on machines that have neither: the interfaces, types
// and helpers that SoundConv calls, and no others. See README.md.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
  public interface IBaseFilter
  {
    int EnumPins (out IEnumPins pins);
  }

  public interface IPin
  {
    int QueryPinInfo (out PinInfo info);
  }

  public interface IEnumPins
  {
    int Next (int count, IPin[] pins, IntPtr fetched);
  }

  public interface IEnumFilters
  {
    int Next (int count, IBaseFilter[] filters, IntPtr fetched);
  }

  public interface IGraphBuilder
  {
    int AddFilter (IBaseFilter filter, string name);
    int RemoveFilter (IBaseFilter filter);
    int EnumFilters (out IEnumFilters filters);
    int AddSourceFilter (string fileName, string filterName, out IBaseFilter filter);
  }

  public interface ICaptureGraphBuilder2
  {
    int SetFiltergraph (IGraphBuilder graph);
    int RenderStream (Guid? category, Guid? mediaType, object source, IBaseFilter compressor, IBaseFilter renderer);
  }

  public interface IMediaControl
  {
    int Run ();
    int Stop ();
  }

  public interface IMediaEvent
  {
    int WaitForCompletion (int timeout, out EventCode code);
  }

  public interface IFileSinkFilter
  {
    int SetFileName (string fileName, AMMediaType mediaType);
  }

  public interface ISampleGrabber
  {
    int SetMediaType (AMMediaType mediaType);
  }

  public interface IAMStreamConfig
  {
    int SetFormat (AMMediaType mediaType);
  }

  public interface IConfigAsfWriter
  {
    int ConfigureFilterUsingProfileGuid (Guid profile);
  }

  public enum EventCode
  {
    Complete = 1,
    ErrorAbort = 3
  }

  public struct PinInfo
  {
    public string name;
  }

  public class AMMediaType
  {
    public Guid majorType;
    public Guid subType;
    public bool fixedSizeSamples;
    public bool temporalCompression;
    public int sampleSize;
    public Guid formatType;
    public int formatSize;
    public IntPtr formatPtr;
  }

  /// <summary>
  /// WAVEFORMATEX, field for field, so that it marshals to the same 18 bytes.
  /// </summary>
  [StructLayout (LayoutKind.Sequential, Pack = 2)]
  public class WaveFormatEx
  {
    public short wFormatTag;
    public short nChannels;
    public int nSamplesPerSec;
    public int nAvgBytesPerSec;
    public short nBlockAlign;
    public short wBitsPerSample;
    public short cbSize;
  }

  public static class MediaType
  {
    public static readonly Guid Audio = new Guid ("73647561-0000-0010-8000-00AA00389B71");
    public static readonly Guid Stream = new Guid ("E436EB83-524F-11CE-9F53-0020AF0BA770");
  }

  public static class MediaSubType
  {
    public static readonly Guid PCM = new Guid ("00000001-0000-0010-8000-00AA00389B71");
  }

  public static class FormatType
  {
    public static readonly Guid WaveEx = new Guid ("05589F81-C356-11CE-BF01-00AA0055595A");
  }

  public static class DsUtils
  {
    public static void FreeAMMediaType (AMMediaType mediaType)
    {
      // This frees formatPtr whatever formatSize is and leaves formatSize as it was; DirectShowLib
      // frees it only when formatSize is nonzero, then zeroes formatSize.
      Marshal.FreeCoTaskMem (mediaType.formatPtr);
      mediaType.formatPtr = IntPtr.Zero;
    }

    /// <summary>
    /// The stand-in's PinInfo holds no filter reference, so there is nothing to release.
    /// </summary>
    public static void FreePinInfo (PinInfo info)
    {
    }
  }

  public static class DsError
  {
    internal const int E_FAIL = unchecked ((int)0x80004005);
    internal const int E_INVALIDARG = unchecked ((int)0x80070057);
    internal const int E_FILENOTFOUND = unchecked ((int)0x80070002);
    internal const int REGDB_E_CLASSNOTREG = unchecked ((int)0x80040154);
    internal const int VFW_E_INVALIDMEDIATYPE = unchecked ((int)0x80040200);
    internal const int VFW_E_ALREADY_CONNECTED = unchecked ((int)0x80040204);
    internal const int VFW_E_NOT_CONNECTED = unchecked ((int)0x80040209);
    internal const int VFW_E_CANNOT_CONNECT = unchecked ((int)0x80040217);

    // Mono has no text for these; the others take the text of the exception that Mono maps them to.
    private static readonly Dictionary<int, string> texts = new Dictionary<int, string>
    {
      { E_FAIL, "Unspecified error" },
      { REGDB_E_CLASSNOTREG, "Class not registered" },
      { VFW_E_INVALIDMEDIATYPE, "An invalid media type was specified." },
      { VFW_E_ALREADY_CONNECTED, "The operation cannot be performed because the pins are already connected." },
      { VFW_E_NOT_CONNECTED, "The operation cannot be performed because the pins are not connected." },
      { VFW_E_CANNOT_CONNECT, "No combination of intermediate filters could be found to make the connection." },
    };

    public static void ThrowExceptionForHR (int hr)
    {
      if (hr < 0)
      {
        string text;
        if (!texts.TryGetValue (hr, out text))
          text = Marshal.GetExceptionForHR (hr).Message;
        if (text == "")
          text = string.Format ("Exception from HRESULT: 0x{0:X8}", hr);
        // Every negative code throws a COMException here, whereas Marshal.ThrowExceptionForHR
        // throws mapped types such as FileNotFoundException or ArgumentException.
        throw new COMException (text, hr);
      }
    }
  }
}
