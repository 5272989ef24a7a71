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

  private TextBox Input { get { return (TextBox)form.Controls.Find ("inputFileBox", true)[0]; } }
  private TextBox Output { get { return (TextBox)form.Controls.Find ("outputFileBox", true)[0]; } }
  private ComboBox Formats { get { return (ComboBox)form.Controls.Find ("formatCombo", true)[0]; } }

  private List<string> Click (string button, Action<Form> answer)
  {
    List<string> captions = new List<string> ();
    HashSet<Form> answered = new HashSet<Form> ();
    using (Timer timer = new Timer ())
    {
      timer.Interval = 50;
      timer.Tick += delegate
      {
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
      dialog.Controls.OfType<ComboBox> ().First (c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = song;
      dialog.Controls.OfType<Button> ().First (b => b.Text == press).PerformClick ();
    }));
    Assert.Equal (picked ? song : "", Input.Text);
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
}
