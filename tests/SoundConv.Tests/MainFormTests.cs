/*
 * Drives MainForm through its controls, with a fresh shown form and a random temp folder per test,
 * both closed or deleted in Dispose. Click presses a button while a 50 ms WinForms timer answers
 * each window that opens meanwhile and records its caption. The conversion tests write a generated
 * WAV tone, convert it through the window, and match the output's first bytes with a regex over a
 * Latin-1 string. Parallel runs are turned off, so tests never share Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SoundConv;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Drives the window as a user does: it is shown, its buttons are clicked, and every window that
/// opens meanwhile (file dialog, message box) is answered, its caption kept.
/// </summary>
public class MainFormTests : IDisposable
{
  private MainForm form = new MainForm ();
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own folder.
  /// </summary>
  private string dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());

  public MainFormTests ()
  {
    Directory.CreateDirectory (dir);
    form.Show ();
  }

  public void Dispose ()
  {
    form.Close ();
    Directory.Delete (dir, true);
  }

  /// <summary>
  /// Find searches nested containers by name; [0] throws if no control has that name.
  /// </summary>
  private TextBox Input { get { return (TextBox)form.Controls.Find ("inputFileBox", true)[0]; } }
  private TextBox Output { get { return (TextBox)form.Controls.Find ("outputFileBox", true)[0]; } }
  private ComboBox Formats { get { return (ComboBox)form.Controls.Find ("formatCombo", true)[0]; } }
  private Button Start { get { return (Button)form.Controls.Find ("btnStart", true)[0]; } }

  private List<string> Click (string button, Action<Form> answer)
  {
    List<string> captions = new List<string> ();
    HashSet<Form> answered = new HashSet<Form> ();
    // A WinForms timer ticks on the UI thread, so it runs inside the message loop of the modal
    // window that the click opens.
    using (Timer timer = new Timer ())
    {
      timer.Interval = 50;
      timer.Tick += delegate
      {
        // The list is copied first because answering a window closes it and changes OpenForms;
        // answered.Add skips a window already answered that is still closing.
        foreach (Form open in Application.OpenForms.Cast<Form> ().ToList ())
          if (open != form && answered.Add (open))
          {
            captions.Add (open.Text);
            answer (open);
          }
      };
      timer.Start ();
      ((Button)form.Controls.Find (button, true)[0]).PerformClick ();
    }
    return captions;
  }

  [Fact]
  public void StartListsTheFormatsWithWavSelected ()
  {
    Assert.Equal (new[] { "WAV", "MP3", "OGG", "AC3", "WMA" }, Formats.Items.Cast<object> ().Select (f => f.ToString ()));
    Assert.Equal ("WAV", Formats.Text);
    // With empty input, the output name is just "-new" plus the selected format's extension.
    Assert.Equal ("-new.wav", Output.Text);
  }

  [Theory]
  [InlineData ("Open", true)]
  [InlineData ("Cancel", false)]
  public void BrowsePutsThePickedFileIntoInput (string press, bool picked)
  {
    string song = Path.Combine (dir, "song.mp3");
    File.WriteAllBytes (song, new byte[0]);
    Assert.Equal (new[] { "Open" }, Click ("btnBrowse", dialog =>
    {
      // The file dialog's path box is its one editable (DropDown) ComboBox.
      dialog.Controls.OfType<ComboBox> ().First (c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = song;
      dialog.Controls.OfType<Button> ().First (b => b.Text == press).PerformClick ();
    }));
    Assert.Equal (picked ? song : "", Input.Text);
    // For /dir/song.mp3 the output is /dir/song-new.wav: the extension is dropped and "-new.wav"
    // is appended for the selected WAV.
    Assert.Equal (picked ? Path.Combine (dir, "song-new.wav") : "-new.wav", Output.Text);
  }

  [Theory]
  [InlineData ("/a/song.mp3", "/a/song-new.ogg")]
  [InlineData ("/a/song", "/a/song-new.ogg")]
  public void ChoosingTheFormatRenamesTheOutputFile (string input, string output)
  {
    Input.Text = input;
    Formats.SelectedIndex = Formats.FindStringExact ("OGG");
    Assert.Equal (output, Output.Text);
  }

  /// <summary>
  /// Writes a quarter second of a 440 Hz tone as a 16-bit stereo 44100 Hz WAV file.
  /// </summary>
  private string WriteTone ()
  {
    string tone = Path.Combine (dir, "tone.wav");
    using (BinaryWriter w = new BinaryWriter (File.Create (tone), Encoding.ASCII))
    {
      w.Write ("RIFF".ToCharArray ());
      // RIFF size is 36 header bytes plus data: 11025 frames × 4 bytes = 44100 bytes, a quarter
      // second at 44100 Hz.
      w.Write (36 + 11025 * 4);
      w.Write ("WAVEfmt ".ToCharArray ());
      // Format chunk size, PCM and 2 channels, rate, byte rate, block size 4 and 16 bits.
      foreach (int field in new[] { 16, 0x00020001, 44100, 44100 * 4, 0x00100004 })
        w.Write (field);
      w.Write ("data".ToCharArray ());
      w.Write (11025 * 4);
      for (int i = 0; i < 11025 * 2; i++)
        w.Write ((short)(8000 * Math.Sin (2 * Math.PI * 440 * (i / 2) / 44100)));
    }
    return tone;
  }

  /// <summary>
  /// Converts through the window; "done" is the one box shown, captioned "Sound Converter".
  /// </summary>
  private string Convert (string input, string format)
  {
    Input.Text = input;
    Formats.SelectedIndex = Formats.FindStringExact (format);
    // Set after the format, because choosing the format renames the output.
    Output.Text = input + "." + format;
    Assert.Equal (new[] { "Sound Converter" }, Click ("btnStart", box => box.Close ()));
    return Output.Text;
  }

  private static string Latin1 (byte[] bytes)
  {
    // Latin-1 maps each byte to the char of the same value, so \xFF in a pattern matches byte
    // 0xFF.
    return Encoding.GetEncoding ("ISO-8859-1").GetString (bytes);
  }

  [Theory]
  [InlineData ("WAV", @"^RIFF....WAVE")]
  [InlineData ("MP3", @"^(ID3|\xFF[\xE0-\xFF])")]
  [InlineData ("OGG", @"^OggS.*vorbis")]
  [InlineData ("AC3", @"^\x0B\x77")]
  [InlineData ("WMA", @"^\x30\x26\xB2\x75\x8E\x66\xCF\x11\xA6\xD9\x00\xAA\x00\x62\xCE\x6C")]
  public void StartConvertsTheInputToTheFormat (string format, string header)
  {
    string tone = WriteTone ();
    string output = Latin1 (File.ReadAllBytes (Convert (tone, format)));
    // Singleline lets '.' match newline bytes in "RIFF...." and ".*".
    Assert.Matches (new Regex (header, RegexOptions.Singleline), output);
    if (format == "WAV")
      Assert.EndsWith (Latin1 (File.ReadAllBytes (tone)).Substring (44), output);
    Assert.True (Start.Enabled);
    Assert.False (Application.UseWaitCursor);
  }

  [Fact]
  public void StartDecodesOggInputOfAnyCase ()
  {
    string ogg = Path.Combine (dir, "TONE.OGG");
    File.Move (Convert (WriteTone (), "OGG"), ogg);
    byte[] wav = File.ReadAllBytes (Convert (ogg, "WAV"));
    Assert.Matches ("^RIFF....WAVE", Latin1 (wav));
    // Offsets 22 and 24 of the 44-byte WAV header hold the channel count and the sample rate.
    Assert.Equal (2, BitConverter.ToInt16 (wav, 22));
    Assert.Equal (44100, BitConverter.ToInt32 (wav, 24));
  }

  [Theory]
  [InlineData ("", "out.wav")]
  [InlineData ("tone.wav", "missing/out.wav")]
  [InlineData ("notes.mp3", "out.wav")]
  public void StartShowsTheFailingStep (string input, string output)
  {
    WriteTone ();
    File.WriteAllText (Path.Combine (dir, "notes.mp3"), "not a sound");
    // The cases are no input, an output folder that does not exist, and a file that is not sound.
    Input.Text = input == "" ? "" : Path.Combine (dir, input);
    Output.Text = Path.Combine (dir, output);
    Assert.Equal (new[] { "error", "COM Exception" }, Click ("btnStart", box => box.Close ()));
    Assert.False (File.Exists (Output.Text));
    Assert.True (Start.Enabled);
  }
}
