// Stand-in for the DirectShow filters that SoundConv uses, on machines that have neither DirectShow
// nor those filters. Decoding and encoding are handed to ffmpeg; see README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DirectShowLib
{
  /// <summary>
  /// A filter with at most one input and one output. Process takes what the filter upstream gave
  /// (a Pcm, or the bytes of an encoded stream) and returns what goes downstream; by default it
  /// passes it on.
  /// </summary>
  public abstract class Filter : IBaseFilter
  {
    internal bool hasInput, hasOutput;
    internal Filter input, output;
    internal Guid majorType = MediaType.Audio, subType = MediaSubType.PCM;
    internal List<IPin> pins = new List<IPin> ();

    internal Filter (bool hasInput, bool hasOutput)
    {
      this.hasInput = hasInput;
      this.hasOutput = hasOutput;
      if (hasInput)
        pins.Add (new Pin ("Input"));
      if (hasOutput)
        pins.Add (new Pin ("Output"));
    }

    public int EnumPins (out IEnumPins enumPins)
    {
      enumPins = new ItemEnum (pins);
      return 0;
    }

    internal virtual bool Accepts (Filter upstream)
    {
      return true;
    }

    internal virtual object Process (object data)
    {
      return data;
    }
  }

  internal class Pin : IPin
  {
    private string name;

    public Pin (string name)
    {
      this.name = name;
    }

    public int QueryPinInfo (out PinInfo info)
    {
      // Only the pin's name is filled in here; the direction and the owning filter stay at their
      // defaults, whereas DirectShow's QueryPinInfo also reports both of them.
      info = new PinInfo ();
      info.name = name;
      return 0;
    }
  }

  /// <summary>
  /// 16-bit PCM samples, interleaved.
  /// </summary>
  internal class Pcm
  {
    internal int rate, channels;
    internal byte[] samples;

    internal byte[] ToRiff ()
    {
      MemoryStream stream = new MemoryStream ();
      BinaryWriter w = new BinaryWriter (stream, Encoding.ASCII);
      w.Write ("RIFF".ToCharArray ());
      w.Write (36 + samples.Length);
      w.Write ("WAVEfmt ".ToCharArray ());
      w.Write (16);
      w.Write ((short)1);
      w.Write ((short)channels);
      w.Write (rate);
      w.Write (rate * channels * 2);
      w.Write ((short)(channels * 2));
      w.Write ((short)16);
      w.Write ("data".ToCharArray ());
      w.Write (samples.Length);
      w.Write (samples);
      return stream.ToArray ();
    }
  }

  internal static class Ffmpeg
  {
    /// <summary>
    /// Runs ffmpeg on the input file with the output options given, and returns what it wrote.
    /// </summary>
    internal static byte[] Run (string input, string options)
    {
      string output = Path.GetTempFileName ();
      try
      {
        ProcessStartInfo info = new ProcessStartInfo ("ffmpeg",
          "-v error -nostdin -y -i \"" + input + "\" " + options + " \"" + output + "\"");
        info.UseShellExecute = false;
        info.RedirectStandardError = true;
        using (Process ffmpeg = Process.Start (info))
        {
          string errors = ffmpeg.StandardError.ReadToEnd ();
          ffmpeg.WaitForExit ();
          Console.Error.Write (errors);
          if (ffmpeg.ExitCode != 0)
            DsError.ThrowExceptionForHR (DsError.E_FAIL);
        }
        return File.ReadAllBytes (output);
      }
      finally
      {
        File.Delete (output);
      }
    }

    internal static byte[] Encode (Pcm pcm, string options)
    {
      string input = Path.GetTempFileName ();
      try
      {
        File.WriteAllBytes (input, pcm.ToRiff ());
        return Run (input, options);
      }
      finally
      {
        File.Delete (input);
      }
    }
  }

  /// <summary>
  /// What AddSourceFilter gives: decodes its file to 16-bit PCM at the file's rate and channels.
  /// </summary>
  internal class FileSource : Filter
  {
    internal string fileName;

    public FileSource (string fileName) : base (false, true)
    {
      this.fileName = fileName;
    }

    internal override object Process (object data)
    {
      byte[] wav = Ffmpeg.Run (fileName, "-c:a pcm_s16le -f wav");
      Pcm pcm = new Pcm ();
      for (int at = 12; at + 8 <= wav.Length; at += 8 + ((BitConverter.ToInt32 (wav, at + 4) + 1) & ~1))
      {
        string chunk = Encoding.ASCII.GetString (wav, at, 4);
        if (chunk == "fmt ")
        {
          pcm.channels = BitConverter.ToInt16 (wav, at + 10);
          pcm.rate = BitConverter.ToInt32 (wav, at + 12);
        }
        else if (chunk == "data")
        {
          pcm.samples = new byte[Math.Min (BitConverter.ToInt32 (wav, at + 4), wav.Length - at - 8)];
          Array.Copy (wav, at + 8, pcm.samples, 0, pcm.samples.Length);
        }
      }
      return pcm;
    }
  }

  [Guid ("564FD788-86C9-4444-971E-CC4A243DA150")]
  internal class OggSplitter : Filter
  {
    /// <summary>
    /// A real Ogg splitter demultiplexes the Ogg stream into its elementary streams. This stub does
    /// no parsing at all: it passes on unchanged the PCM that the file source has already decoded.
    /// </summary>
    public OggSplitter () : base (true, true)
    {
    }
  }

  [Guid ("C1F400A0-3F08-11D3-9F0B-006008039E37")]
  internal class SampleGrabber : Filter, ISampleGrabber
  {
    private AMMediaType mediaType;

    public SampleGrabber () : base (true, true)
    {
    }

    public int SetMediaType (AMMediaType mediaType)
    {
      // Only the major type and subtype are kept, so the format type is ignored. DirectShow's
      // sample grabber also matches on the format type when one is set.
      this.mediaType = new AMMediaType ();
      this.mediaType.majorType = mediaType.majorType;
      this.mediaType.subType = mediaType.subType;
      return 0;
    }

    internal override bool Accepts (Filter upstream)
    {
      return mediaType == null || (upstream.majorType == mediaType.majorType && upstream.subType == mediaType.subType);
    }
  }

  [Guid ("3C78B8E2-6C4D-11D1-ADE2-0000F8754B99")]
  internal class WavDest : Filter
  {
    public WavDest () : base (true, true)
    {
      majorType = MediaType.Stream;
      subType = Guid.Empty;
    }

    internal override object Process (object data)
    {
      return ((Pcm)data).ToRiff ();
    }
  }

  /// <summary>
  /// Turns PCM into the bytes of an encoded stream with the ffmpeg options given.
  /// </summary>
  internal abstract class Encoder : Filter
  {
    protected string options;

    protected Encoder (string options) : base (true, true)
    {
      this.options = options;
      subType = Guid.Empty;
    }

    internal override object Process (object data)
    {
      return Ffmpeg.Encode ((Pcm)data, options);
    }
  }

  [Guid ("B8D27088-FF5F-4B7C-98DC-0E91A1696286")]
  internal class LameEncoder : Encoder
  {
    public LameEncoder () : base ("-c:a libmp3lame -f mp3")
    {
    }
  }

  [Guid ("5C94FE86-B93B-467F-BFC3-BD6C91416F9B")]
  internal class VorbisEncoder : Encoder
  {
    public VorbisEncoder () : base ("-c:a libvorbis -f ogg")
    {
    }
  }

  /// <summary>
  /// Its "Output" pin takes an AC-3 format, whose channels, rate and byte rate the encoding keeps.
  /// </summary>
  internal class Ac3Codec : Encoder
  {
    internal const string DisplayName = @"@device:cm:{33D9A761-90C8-11D0-BD43-00A0C911CE86}\8192AC-3 ACM Codec";
    private static readonly Guid Ac3 = new Guid ("00002000-0000-0010-8000-00AA00389B71");

    public Ac3Codec () : base ("-c:a ac3 -f ac3")
    {
      subType = Ac3;
      pins[1] = new OutputPin (this);
    }

    private class OutputPin : Pin, IAMStreamConfig
    {
      private Ac3Codec codec;

      public OutputPin (Ac3Codec codec) : base ("Output")
      {
        this.codec = codec;
      }

      public int SetFormat (AMMediaType mediaType)
      {
        if (mediaType.subType != Ac3)
          return DsError.VFW_E_INVALIDMEDIATYPE;
        WaveFormatEx format = (WaveFormatEx)Marshal.PtrToStructure (mediaType.formatPtr, typeof (WaveFormatEx));
        codec.options = string.Format ("-c:a ac3 -ac {0} -ar {1} -b:a {2} -f ac3",
          format.nChannels, format.nSamplesPerSec, format.nAvgBytesPerSec * 8);
        return 0;
      }
    }
  }

  /// <summary>
  /// Writes the bytes it receives to its file.
  /// </summary>
  public class FileWriter : Filter, IFileSinkFilter
  {
    private string fileName;

    public FileWriter () : base (true, false)
    {
    }

    public int SetFileName (string fileName, AMMediaType mediaType)
    {
      this.fileName = fileName;
      return 0;
    }

    internal override object Process (object data)
    {
      File.WriteAllBytes (fileName, (byte[])data);
      return null;
    }
  }

  [Guid ("36A5F770-FE4C-11CE-A8ED-00AA002FEAB5")]
  internal class Dump : FileWriter
  {
  }

  [Guid ("1F3EFFE4-0E70-47C7-9C48-05EB99E20011")]
  internal class OggMux : FileWriter
  {
  }

  /// <summary>
  /// Knows one profile, Windows Media Audio 8 at 128 kbit/s, 44100 Hz stereo.
  /// </summary>
  public class WMAsfWriter : FileWriter, IConfigAsfWriter
  {
    private static readonly Guid Audio128Stereo = new Guid ("407B9450-8BDC-4ee5-88B8-6F527BD941F2");

    public int ConfigureFilterUsingProfileGuid (Guid profile)
    {
      // Any other profile returns E_INVALIDARG in this stub. The real ASF writer accepts the other
      // system profiles as well.
      return profile == Audio128Stereo ? 0 : DsError.E_INVALIDARG;
    }

    internal override object Process (object data)
    {
      return base.Process (Ffmpeg.Encode ((Pcm)data, "-c:a wmav2 -b:a 128k -ar 44100 -ac 2 -f asf"));
    }
  }
}
