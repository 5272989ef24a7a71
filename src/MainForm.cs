/*
 * Converts one audio file into another format by building and running a DirectShow filter graph.
 * Each combo box item pairs a format name with a WritingGraphPart delegate. OnStart creates the
 * graph, and BuildGraph adds a source filter and a SampleGrabber limited to PCM audio, then calls
 * the chosen delegate to append an encoder and file sink after the grabber. OnStart then runs the
 * graph to completion, stops it, and removes and releases its filters. Every HRESULT passes
 * through checkHR, which shows a message box and throws, so the first failure ends the build and
 * lands in OnStart's catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace SoundConv
{
  /// <summary>
  /// Pairs a format's display name with the delegate that appends its writing chain; the instances
  /// are the combo box items.
  /// </summary>
  class OutputFormat
  {
    public WritingGraphPart makeGraphProc;
    private string name;

    public OutputFormat (string format_name, WritingGraphPart makeWritingPart)
    {
      makeGraphProc = makeWritingPart;
      name = format_name;
    }
    /// <summary>
    /// The combo box shows this text, and MakeOutputFileName lowercases it into the extension, so
    /// "MP3" gives ".mp3".
    /// </summary>
    public override String ToString ()
    {
      return name;
    }
  }

  public partial class MainForm : Form
  {
    #region Functions to create Writing graph part and connect it to pSampleGrabber

    /// <summary>
    /// Writes audio to Waveform audio (.wav) file
    /// </summary>
    /// <param name="pGraph">IGraphBuilder, to add filters to</param>
    /// <param name="pBuilder">ICaptureGraphBuilder2, to make connections</param>
    /// <param name="outfile">filename of output file</param>
    /// <param name="pSampleGrabber">filter to connect to</param>
    private void WriteWAV (IGraphBuilder pGraph, ICaptureGraphBuilder2 pBuilder, String outfile, IBaseFilter pSampleGrabber)
    {
      int hr = 0;
      // The intermediate filter is created from its CLSID, so it must be registered on the
      // machine.
      Guid clsid = new Guid ("{3C78B8E2-6C4D-11D1-ADE2-0000F8754B99}");
      IBaseFilter wav_dest = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
      hr = pGraph.AddFilter (wav_dest, @"WAV Dest");
      checkHR (hr, "Can't add WAV Dest to graph");

      // RenderStream connects the grabber's audio output to this filter and may insert
      // intermediate filters if a direct connection is refused.
      hr = pBuilder.RenderStream (null, MediaType.Audio, pSampleGrabber, null, wav_dest);
      checkHR (hr, "Can't connect SampleGrabber and WAV Dest");

      IBaseFilter file_writer = (IBaseFilter)new FileWriter ();
      hr = pGraph.AddFilter (file_writer, @"File writer");
      checkHR (hr, "Can't add File writer to graph");

      IFileSinkFilter fileSinkFilter = file_writer as IFileSinkFilter;
      // checkHR with a negative code always shows the message and throws, so SetFileName below is
      // never called on a null sink.
      if (fileSinkFilter == null)
        checkHR (unchecked ((int)0x80004002), "Can't get IFileSinkFilter");

      hr = fileSinkFilter.SetFileName (outfile, null);
      checkHR (hr, "Can't set filename");

      // This link is requested with MediaType.Stream, unlike the Audio links used everywhere else;
      // RenderStream uses it to choose the output pin of wav_dest.
      hr = pBuilder.RenderStream (null, MediaType.Stream, wav_dest, null, file_writer);
      checkHR (hr, "Can't connect WAV Dest and File writer");
    }

    /// <summary>
    /// Writes audio to MP3 (.mp3) file
    /// </summary>
    /// <param name="pGraph">IGraphBuilder, to add filters to</param>
    /// <param name="pBuilder">ICaptureGraphBuilder2, to make connections</param>
    /// <param name="outfile">filename of output file</param>
    /// <param name="pSampleGrabber">filter to connect to</param>
    private void WriteMP3 (IGraphBuilder pGraph, ICaptureGraphBuilder2 pBuilder, String outfile, IBaseFilter pSampleGrabber)
    {
      int hr = 0;
      Guid clsid = new Guid ("{B8D27088-FF5F-4B7C-98DC-0E91A1696286}");
      // The second CLSID is the sink filter that takes the file name; WriteAC3 creates the same
      // sink.
      Guid clsid2 = new Guid ("{36A5F770-FE4C-11CE-A8ED-00AA002FEAB5}");
      IBaseFilter mp3Enc = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
      hr = pGraph.AddFilter (mp3Enc, @"LAME Audio Encoder");
      checkHR (hr, "Can't add LAME Audio Encoder to graph");

      hr = pBuilder.RenderStream (null, MediaType.Audio, pSampleGrabber, null, mp3Enc);
      checkHR (hr, "Can't connect SampleGrabber and LAME Audio Encoder");

      IBaseFilter dump = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid2));
      hr = pGraph.AddFilter (dump, @"Dump");
      checkHR (hr, "Can't add Dump to graph");

      IFileSinkFilter fileSinkFilter = dump as IFileSinkFilter;
      if (fileSinkFilter == null)
        checkHR (unchecked ((int)0x80004002), "Can't get IFileSinkFilter");

      hr = fileSinkFilter.SetFileName (outfile, null);
      checkHR (hr, "Can't set filename");

      // Connected only after SetFileName, so the sink already knows its target when the chain is
      // complete.
      hr = pBuilder.RenderStream (null, MediaType.Audio, mp3Enc, null, dump);
      checkHR (hr, "Can't connect LAME Audio Encoder and Dump");
    }

    /// <summary>
    /// Writes audio to OGG (.ogg) file
    /// </summary>
    /// <param name="pGraph">IGraphBuilder, to add filters to</param>
    /// <param name="pBuilder">ICaptureGraphBuilder2, to make connections</param>
    /// <param name="outfile">filename of output file</param>
    /// <param name="pSampleGrabber">filter to connect to</param>
    private void WriteOGG (IGraphBuilder pGraph, ICaptureGraphBuilder2 pBuilder, String outfile, IBaseFilter pSampleGrabber)
    {
      int hr = 0;
      Guid clsid = new Guid ("{5C94FE86-B93B-467F-BFC3-BD6C91416F9B}");
      // In this chain the second filter is both the muxer and the file sink, so there is no
      // separate writer.
      Guid clsid2 = new Guid ("{1F3EFFE4-0E70-47C7-9C48-05EB99E20011}");
      IBaseFilter vorbisEnc = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
      hr = pGraph.AddFilter (vorbisEnc, @"Vorbis Encode Filter");
      checkHR (hr, "Can't add Vorbis Encode Filter to graph");

      hr = pBuilder.RenderStream (null, MediaType.Audio, pSampleGrabber, null, vorbisEnc);
      checkHR (hr, "Can't connect SampleGrabber and Vorbis Encode Filter");

      IBaseFilter oggMux = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid2));
      hr = pGraph.AddFilter (oggMux, @"Ogg Mux Filter");
      checkHR (hr, "Can't add Ogg Mux Filter to graph");

      IFileSinkFilter fileSinkFilter = oggMux as IFileSinkFilter;
      if (fileSinkFilter == null)
        checkHR (unchecked ((int)0x80004002), "Can't get IFileSinkFilter");

      hr = fileSinkFilter.SetFileName (outfile, null);
      checkHR (hr, "Can't set filename");

      hr = pBuilder.RenderStream (null, MediaType.Audio, vorbisEnc, null, oggMux);
      checkHR (hr, "Can't connect Vorbis Encode Filter and Ogg Mux Filter");
    }

    /// <summary>
    /// Writes audio to AC3 (.ac3) file
    /// </summary>
    /// <param name="pGraph">IGraphBuilder, to add filters to</param>
    /// <param name="pBuilder">ICaptureGraphBuilder2, to make connections</param>
    /// <param name="outfile">filename of output file</param>
    /// <param name="pSampleGrabber">filter to connect to</param>
    private void WriteAC3 (IGraphBuilder pGraph, ICaptureGraphBuilder2 pBuilder, String outfile, IBaseFilter pSampleGrabber)
    {
      int hr = 0;
      Guid clsid = new Guid ("{36A5F770-FE4C-11CE-A8ED-00AA002FEAB5}");
      // This encoder is looked up by its device display name rather than by a CLSID.
      IBaseFilter ac3Enc = CreateFilter (@"@device:cm:{33D9A761-90C8-11D0-BD43-00A0C911CE86}\8192AC-3 ACM Codec");

      hr = pGraph.AddFilter (ac3Enc, @"AC-3 ACM Codec");
      checkHR (hr, "Can't add AC-3 ACM Codec to graph");

      hr = pBuilder.RenderStream (null, MediaType.Audio, pSampleGrabber, null, ac3Enc);
      checkHR (hr, "Can't connect SampleGrabber and AC-3 ACM Codec");

      // Describes the output the encoder must produce: audio with a WaveEx format block;
      // sampleSize and nBlockAlign are both 348, so each fixed-size sample is one block.
      AMMediaType mt = new AMMediaType ();
      mt.majorType = MediaType.Audio;
      mt.subType = new Guid ("{00002000-0000-0010-8000-00AA00389B71}");
      mt.formatType = FormatType.WaveEx;
      mt.fixedSizeSamples = true;
      mt.formatSize = 18;
      mt.sampleSize = 348;
      mt.temporalCompression = false;

      WaveFormatEx wfe = new WaveFormatEx ();
      wfe.wFormatTag = 8192;
      // The format is 2 channels at 44100 samples per second.
      wfe.nChannels = 2;
      wfe.nSamplesPerSec = 44100;
      wfe.nAvgBytesPerSec = 9991;
      wfe.nBlockAlign = 348;
      // The format block lives in CoTaskMem that mt owns; FreeAMMediaType below frees it along
      // with mt.
      mt.formatPtr = Marshal.AllocCoTaskMem (Marshal.SizeOf (wfe));
      Marshal.StructureToPtr (wfe, mt.formatPtr, false);

      // hr is kept across the free, so the memory is released whether or not SetFormat failed.
      // GetPin matches the name "Output" exactly and throws if no pin has that name.
      hr = (GetPin (ac3Enc, "Output") as IAMStreamConfig).SetFormat (mt);
      DsUtils.FreeAMMediaType (mt);
      checkHR (hr, "Can't set format");

      // Same sink CLSID as in WriteMP3, reused here through clsid.
      IBaseFilter dump = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
      hr = pGraph.AddFilter (dump, @"Dump");
      checkHR (hr, "Can't add Dump to graph");

      IFileSinkFilter fileSinkFilter = dump as IFileSinkFilter;
      if (fileSinkFilter == null)
        checkHR (unchecked ((int)0x80004002), "Can't get IFileSinkFilter");

      hr = fileSinkFilter.SetFileName (outfile, null);
      checkHR (hr, "Can't set filename");

      hr = pBuilder.RenderStream (null, MediaType.Audio, ac3Enc, null, dump);
      checkHR (hr, "Can't connect AC-3 ACM Codec and Dump");
    }

    /// <summary>
    /// Writes audio to Windows Media Audio (.wma) file
    /// </summary>
    /// <param name="pGraph">IGraphBuilder, to add filters to</param>
    /// <param name="pBuilder">ICaptureGraphBuilder2, to make connections</param>
    /// <param name="outfile">filename of output file</param>
    /// <param name="pSampleGrabber">filter to connect to</param>
    private void WriteWMA (IGraphBuilder pGraph, ICaptureGraphBuilder2 pBuilder, String outfile, IBaseFilter pSampleGrabber)
    {
      int hr = 0;
      // The ASF writer both encodes and writes the file, so it is the only filter this chain adds.
      IBaseFilter wmaWriter = (IBaseFilter)new WMAsfWriter ();
      hr = pGraph.AddFilter (wmaWriter, @"WM ASF Writer");
      checkHR (hr, "Can't add WM ASF Writer to graph");

      IFileSinkFilter fileSinkFilter = wmaWriter as IFileSinkFilter;
      if (fileSinkFilter == null)
        checkHR (unchecked ((int)0x80004002), "Can't get IFileSinkFilter");
      hr = fileSinkFilter.SetFileName (outfile, null);
      checkHR (hr, "Can't set filename");

      IConfigAsfWriter wmaw = (IConfigAsfWriter)wmaWriter;

      // The profile is applied before RenderStream, because it sets up the writer input pins that
      // the grabber connects to.
      wmaw.ConfigureFilterUsingProfileGuid (new Guid ("{407B9450-8BDC-4ee5-88B8-6F527BD941F2}"));

      hr = pBuilder.RenderStream (null, MediaType.Audio, pSampleGrabber, null, wmaWriter);
      checkHR (hr, "Can't connect SampleGrabber and WM ASF Writer");
    }
    #endregion

    /// <summary>
    /// Form constructor. Fills format list
    /// </summary>
    public MainForm ()
    {
      // Must run first, because it creates formatCombo and attaches OnFormatChanged to it.
      InitializeComponent ();
      formatCombo.Items.Add (new OutputFormat
        ("WAV", new WritingGraphPart (this.WriteWAV)));
      formatCombo.Items.Add (new OutputFormat
        ("MP3", new WritingGraphPart (this.WriteMP3)));
      formatCombo.Items.Add (new OutputFormat
        ("OGG", new WritingGraphPart (this.WriteOGG)));
      formatCombo.Items.Add (new OutputFormat
        ("AC3", new WritingGraphPart (this.WriteAC3)));
      formatCombo.Items.Add (new OutputFormat
        ("WMA", new WritingGraphPart (this.WriteWMA)));

      // Setting the index raises SelectedIndexChanged, so OnFormatChanged runs now; the input box
      // is still empty, so the output box becomes "-new.wav".
      formatCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// "Browse" button click handler, pick up an input file
    /// </summary>
    private void OnBrowse (object sender, EventArgs e)
    {
      OpenFileDialog dlg = new OpenFileDialog ();
      dlg.Filter = @"WAV, MP3, OGG, M4A, WMA, AC3 files|*.wav;*.mp3;*.ogg;*.m4a;*.wma;*.ac3|All files (*.*)|*.*";
      // On Cancel both text boxes keep their contents.
      if (dlg.ShowDialog () != DialogResult.OK)
        return;
      inputFileBox.Text = dlg.FileName;
      MakeOutputFileName ();
    }

    /// <summary>
    /// Generates output file name basing on input file and format name
    /// </summary>
    private void MakeOutputFileName ()
    {
      string fileName = inputFileBox.Text;
      // Example: "C:\a\song.mp3" with OGG selected keeps "C:\a\song" and gives
      // "C:\a\song-new.ogg". A name without a dot, or with a dot only at index 0 such as ".mp3",
      // is kept whole, giving ".mp3-new.ogg".
      int dot = fileName.LastIndexOf ('.');
      outputFileBox.Text = (dot > 0 ? fileName.Substring (0, dot) : fileName) +
         @"-new." + formatCombo.SelectedItem.ToString ().ToLowerInvariant ();
    }

    /// <summary>
    /// Callback for "Change Format" event
    /// </summary>
    private void OnFormatChanged (object sender, EventArgs e)
    {
      MakeOutputFileName ();
    }

    /// <summary>
    /// Check that HRESULT is not a failure code
    /// </summary>
    /// <param name="hr">HRESULT to check</param>
    /// <param name="msg">Error message, will be showed in message box</param>
    private static void checkHR (int hr, string msg)
    {
      // HRESULTs below zero are failures; success codes such as S_FALSE (1) pass.
      if (hr < 0)
      {
        MessageBox.Show (msg, "error");
        // The exception unwinds to OnStart, whose catch shows a second box with the exception
        // text.
        DsError.ThrowExceptionForHR (hr);
      }
    }

    /// <summary>
    /// "Start" button click callback
    /// </summary>
    private void OnStart (object sender, EventArgs e)
    {
      try
      {
        // The conversion runs synchronously on the UI thread, so the button and cursor are set
        // here, and the finally block restores them.
        btnStart.Enabled = false;
        Application.UseWaitCursor = true;
        Cursor.Current = Cursors.WaitCursor;
        IGraphBuilder pGraph = (IGraphBuilder)new FilterGraph ();

        // The selected item's delegate decides which writing chain BuildGraph appends after the
        // grabber.
        BuildGraph (pGraph, inputFileBox.Text, outputFileBox.Text, ((OutputFormat)formatCombo.SelectedItem).makeGraphProc);

        IMediaControl pMediaControl = (IMediaControl)pGraph;
        IMediaEvent pEvent = (IMediaEvent)pGraph;

        int hr = pMediaControl.Run ();
        checkHR (hr, "Can't run the graph");

        EventCode e_code;
        // A timeout of -1 waits without limit; e_code receives the event that ended the stream.
        hr = pEvent.WaitForCompletion (-1, out e_code);
        checkHR (hr, "error while processing");

        // Stopping comes before the event-code check, so the graph is halted even when that check
        // throws.
        pMediaControl.Stop ();

        // Only EC_COMPLETE means that all of the input was written; an error or user abort ends the
        // graph too, and is shown once the graph is stopped.
        if (e_code != EventCode.Complete)
          checkHR (-1, "error while processing");

        IEnumFilters enumFilters;
        hr = pGraph.EnumFilters (out enumFilters);
        checkHR (hr, "can't enumerate filters");

        // Next writes the fetched count into ptrFetched; the loop ends when Next stops returning 0
        // or fetches nothing.
        IBaseFilter[] baseFilter = new IBaseFilter[1];
        IntPtr ptrFetched = Marshal.AllocCoTaskMem (sizeof (int));

        List<IBaseFilter> filters = new List<IBaseFilter> ();
        while (enumFilters.Next (1, baseFilter, ptrFetched) == 0)
        {
          int iFetched = Marshal.ReadInt32 (ptrFetched);
          if (iFetched < 1)
            break;
          filters.Add (baseFilter[0]);
        }

        // Filters are collected first and removed afterwards, so the graph does not change while
        // the enumerator walks it.
        foreach (IBaseFilter filter in filters)
        {
          pGraph.RemoveFilter (filter);
          if (Marshal.IsComObject (filter))
            Marshal.ReleaseComObject (filter);
        }

        if (Marshal.IsComObject (pGraph))
          Marshal.ReleaseComObject (pGraph);
        Marshal.FreeCoTaskMem (ptrFetched);
      }
      catch (COMException cex)
      {
        // checkHR has usually shown its own message already; return skips the "done" box.
        MessageBox.Show (cex.Message, @"COM Exception");
        return;
      }
      catch (Exception ex)
      {
        MessageBox.Show (ex.Message, @"Exception");
        return;
      }
      finally
      {
        // Runs on success and after either catch, so the button and cursor are restored on every
        // path.
        Cursor.Current = Cursors.Default;
        Application.UseWaitCursor = false;
        btnStart.Enabled = true;

        // Forces a collection so COM wrappers that were not passed to ReleaseComObject, such as
        // the builder from BuildGraph, get finalized.
        GC.Collect ();
      }

      // Reached only when the try block finished without an exception.
      MessageBox.Show ("done", "Sound Converter");
    }

    /// <summary>
    /// Builds graph basing on input/output files and writing proc.
    /// Adds source filter, demuxer (for .OGG files only) and SampleGrabber
    /// to force PCM format for all inputs. 
    /// </summary>
    private void BuildGraph (IGraphBuilder pGraph, string infile, string outfile, WritingGraphPart MakeWritingPart)
    {
      IBaseFilter sourceFilter;
      // infile serves both as the path to open and as the filter's name in the graph.
      int hr = pGraph.AddSourceFilter (infile, infile, out sourceFilter);
      checkHR (hr, "can't add source filter for " + infile);

      // demux
      Guid clsid;
      // The check ignores case, so "Song.OGG" matches. The demuxer is only added, not connected;
      // RenderStream below can pick up filters already in the graph.
      if (infile.ToLowerInvariant ().EndsWith (".ogg"))
      {
        clsid = new Guid ("{564FD788-86C9-4444-971E-CC4A243DA150}");
        IBaseFilter demuxer = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
        hr = pGraph.AddFilter (demuxer, @"Haali Media Splitter (AR)");
        checkHR (hr, "Can't add Haali Media Splitter (AR) to graph");
      }

      clsid = new Guid ("{C1F400A0-3F08-11D3-9F0B-006008039E37}");
      IBaseFilter pSampleGrabber = (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromCLSID (clsid));
      hr = pGraph.AddFilter (pSampleGrabber, @"SampleGrabber");
      checkHR (hr, "Can't add SampleGrabber to graph");
      AMMediaType mt = new AMMediaType ();
      mt.majorType = MediaType.Audio;
      mt.subType = MediaSubType.PCM;
      // Only the major type and subtype are set, so the grabber accepts any PCM audio layout.
      // RenderStream must insert decoders that produce PCM to reach it.
      hr = (pSampleGrabber as ISampleGrabber).SetMediaType (mt);
      // Freed before the check, so the type is released on failure too.
      DsUtils.FreeAMMediaType (mt);
      checkHR (hr, "Can't set media type to sample grabber");

      // SetFiltergraph must precede every RenderStream, because the builder works on pGraph; the
      // same builder is handed to the writing part.
      ICaptureGraphBuilder2 icgb2 = (ICaptureGraphBuilder2)new CaptureGraphBuilder2 ();
      hr = icgb2.SetFiltergraph (pGraph);
      checkHR (hr, "Can't SetFiltergraph");

      // A null category and media type let RenderStream connect any suitable source output to the
      // grabber.
      hr = icgb2.RenderStream (null, null, sourceFilter, null, pSampleGrabber);
      checkHR (hr, "Can't connect source filter and SampleGrabber");

      // The writing part attaches after the grabber, so every output format receives PCM whatever
      // the input was.
      MakeWritingPart (pGraph, icgb2, outfile, pSampleGrabber);
    }

    /// <summary>
    /// Returns the first pin whose name equals pinname exactly, comparing with case.
    /// </summary>
    private static IPin GetPin (IBaseFilter filter, string pinname)
    {
      IEnumPins epins;
      int hr = filter.EnumPins (out epins);
      checkHR (hr, "Can't enumerate pins");

      IntPtr fetched = Marshal.AllocCoTaskMem (4);
      IPin[] pins = new IPin[1];
      while (epins.Next (1, pins, fetched) == 0)
      {
        PinInfo pinfo;
        pins[0].QueryPinInfo (out pinfo);
        bool found = (pinfo.name == pinname);
        // The pin info is freed before the match is acted on, so the reference it holds is dropped
        // on both paths.
        DsUtils.FreePinInfo (pinfo);
        if (found)
        {
          Marshal.FreeCoTaskMem (fetched);
          return pins[0];
        }
      }
      Marshal.FreeCoTaskMem (fetched);
      // checkHR(-1) always throws, so the null return only satisfies the compiler.
      checkHR (-1, "Pin not found");
      return null;
    }

    /// <summary>
    /// Creates the filter that the COM registry holds under a device display name.
    /// </summary>
    public static IBaseFilter CreateFilter (string displayName)
    {
      // Used by WriteAC3 for the encoder that is known only by its display name.
      return (IBaseFilter)Activator.CreateInstance (ComRegistry.GetTypeFromDisplayName (displayName));
    }
  }
}
