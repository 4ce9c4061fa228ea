using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BugReporter.Tests
{
  /// <summary>
  /// Runs the program as its Main does, against the storage stand-in on a loopback port.
  /// </summary>
  public class MainFormTests : IDisposable
  {
    const string Url = "http://127.0.0.1:8751/";
    /// <summary>
    /// Unique per test instance, since xUnit builds one instance per test, so files stored by one
    /// test never appear in another's assertions; Dispose deletes it.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Each message box seen during Run, as "caption: text", in the order they appeared; an empty
    /// caption gives a leading ": ".
    /// </summary>
    readonly List<string> boxes = new List<string>();
    StorageServer.Server server;

    public MainFormTests()
    {
      Environment.SetEnvironmentVariable("STORAGE_URL", Url);
      StartServer();
    }

    public void Dispose()
    {
      server.Stop();
      // Root may never have been created when a test stored nothing.
      if (Directory.Exists(root))
      {
        Directory.Delete(root, true);
      }
    }

    void StartServer()
    {
      server = new StorageServer.Server(Url, root);
      server.Start();
    }

    string Samples
    {
      get { return Path.Combine(root, "VideoConverterSamples"); }
    }

    // Folder names for the minutes around now, one of which the dialog uses.
    IEnumerable<string> FolderNames()
    {
      // Three candidates cover a run that crosses a minute boundary between the dialog choosing
      // its folder and the assertion; at 14:05 the middle name ends in ".1405".
      return new[] { -1, 0, 1 }.Select(minutes => Path.Combine(Samples, "bugs_" + DateTime.Now.AddMinutes(minutes).ToString("MMdd.HHmm")));
    }

    // Runs Program.Main on a UI thread until the dialog closes. Each window that opens goes to act,
    // but a message box, which is recorded as "caption: text" and closed with the button that
    // press names for its text (OK when press is null).
    void Run(Action<Form> act, Func<string, string> press = null)
    {
      var thread = new Thread(() =>
      {
        var seen = new HashSet<Form>();
        // Created on the UI thread, so its ticks arrive through the message loop that Main starts,
        // and also inside nested loops such as ShowDialog, which lets act answer modal windows.
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (sender, e) =>
        {
          // seen.Add is true only for a form not handled before, so each window is acted on once
          // although it stays in OpenForms across ticks; the ToList copy keeps clicks that close
          // forms from changing the collection mid-loop.
          foreach (var window in Application.OpenForms.Cast<Form>().Where(seen.Add).ToList())
          {
            // A window whose type has a private instance field named msgbox_text is taken as a
            // message box, and its text is read from that field.
            var field = window.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null)
            {
              // Posted, since a timer does not tick again until its handler returns.
              window.BeginInvoke(act, window);
              continue;
            }
            var text = (string) field.GetValue(window);
            boxes.Add(window.Text + ": " + text);
            var button = press == null ? "OK" : press(text);
            // First throws when no button carries the chosen text.
            window.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
          }
        };
        // Null arguments fit only an entry point without parameters; the call returns when the
        // program's message loop ends.
        typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
        timer.Dispose();
      });
      thread.IsBackground = true;
      // STA is required by WinForms and its common dialogs; the thread is a background one, so a
      // dialog left open does not keep the test process alive once the Join times out.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the dialog is still open");
    }

    /// <summary>
    /// An empty file leaves the report without a sample.
    /// </summary>
    static void Submit(Form form, string email, string description, string file = "")
    {
      form.Controls["textEmail"].Text = email;
      form.Controls["textDescription"].Text = description;
      form.Controls["textFile"].Text = file;
      ((Button) form.Controls["buttonSubmit"]).PerformClick();
    }

    // The path of the single report stored, checked for its folder and name.
    string StoredReport()
    {
      // Single fails the test if no report, or more than one, was stored.
      var report = Directory.GetFiles(Samples, "*.txt", SearchOption.AllDirectories).Single();
      Assert.Contains(Path.GetDirectoryName(report), FolderNames());
      // Ten lower-case hex digits or hyphens, then ".txt".
      Assert.Matches("^[0-9a-f-]{10}\\.txt$", Path.GetFileName(report));
      return report;
    }

    [Fact]
    public void SelectFileShowsThePickedPath()
    {
      var sample = Path.Combine(root, "picked.mp4");
      Directory.CreateDirectory(root);
      File.WriteAllText(sample, "video");
      string shown = null;
      string types = null;
      Run(window =>
      {
        // The main form's act is posted, so this click opens the modal file dialog inside a nested
        // loop, and the next line runs only after that dialog closes.
        if (window is MainForm)
        {
          ((Button) window.Controls["buttonSelectFile"]).PerformClick();
          shown = window.Controls["textFile"].Text;
          window.Close();
          return;
        }
        // The exact type test leaves out ComboBox subclasses. Of the plain ones, the drop-down
        // list holds the filters and the editable one takes the file name.
        var combos = window.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ToList();
        types = string.Join("|", combos.Single(c => c.DropDownStyle == ComboBoxStyle.DropDownList).Items.Cast<object>());
        combos.Single(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = sample;
        window.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
      });
      Assert.Equal(sample, shown);
      Assert.Equal("Video files|All files", types);
    }

    [Fact]
    public void MalformedEmailOrEmptyDescriptionSendsNothing()
    {
      var submitEnabled = new List<bool>();
      Run(form =>
      {
        Submit(form, "someone@", "It crashes");
        submitEnabled.Add(form.Controls["buttonSubmit"].Enabled);
        // An empty email passes, as the later tests show, so this warning comes only from the
        // empty description.
        Submit(form, "", "");
        submitEnabled.Add(form.Controls["buttonSubmit"].Enabled);
        form.Close();
      });
      Assert.Equal(new[] { "Warning: Please enter a valid email address.", "Warning: Please enter the bug description or your suggestion." }, boxes);
      Assert.Equal(new[] { true, true }, submitEnabled);
      Assert.False(Directory.Exists(Samples));
    }

    [Fact]
    public void ReportGoesIntoAnExistingFolderToo()
    {
      foreach (var folder in FolderNames())
      {
        // With every candidate folder present, create_folder answers 409 path/conflict/folder, and
        // the program must still store the report.
        Directory.CreateDirectory(folder);
      }
      // There is no Close here: Run returns only when the program ends, so the form is expected to
      // close by itself after the thanks box.
      Run(form => Submit(form, "someone@example.com", "It crashes\non start"));
      Assert.Equal(new[] { ": Thanks for your report/suggestion!" }, boxes);
      Assert.Equal("someone@example.com\nIt crashes\non start", File.ReadAllText(StoredReport()));
    }

    [Theory]
    [InlineData(300 * 1024 + 7)]
    [InlineData(10 * 1024)]
    public void SampleLandsWholeBesideTheReport(int size)
    {
      // The space in the name checks that it survives query escaping.
      var sample = Path.Combine(root, "my sample.mp4");
      var bytes = new byte[size];
      // Seeded with the size, so each case writes the same bytes on every run.
      new Random(size).NextBytes(bytes);
      Directory.CreateDirectory(root);
      File.WriteAllBytes(sample, bytes);
      ProgressBar progress = null;
      Run(form =>
      {
        progress = (ProgressBar) form.Controls["progressUpload"];
        Submit(form, "", "Wrong colours", sample);
      });
      Assert.Equal(new[] { ": Thanks for your report/suggestion!" }, boxes);
      var report = StoredReport();
      Assert.Equal("\nWrong colours", File.ReadAllText(report));
      // The sample is stored beside the report under the report's name without its extension, an
      // underscore and the original file name; for example, 0a1b2c3d4e.txt gives 0a1b2c3d4e_my
      // sample.mp4.
      Assert.Equal(bytes, File.ReadAllBytes(Path.ChangeExtension(report, null) + "_my sample.mp4"));
      Assert.Equal(100, progress.Value);
    }

    [Fact]
    public void SampleOverTwoGiBLandsWhole()
    {
      // Sparse zeros up to a last byte past 2 GiB, beyond what an int offset holds.
      var sample = Path.Combine(root, "big.mp4");
      Directory.CreateDirectory(root);
      using (var file = File.Create(sample))
      {
        // The last byte sits at offset 2^31 + 6, so the file is 2,147,483,655 bytes long.
        file.Seek(2L * 1024 * 1024 * 1024 + 6, SeekOrigin.Begin);
        file.WriteByte(7);
      }
      Run(form => Submit(form, "", "Big sample", sample));
      Assert.Equal(new[] { ": Thanks for your report/suggestion!" }, boxes);
      using (var stored = File.OpenRead(Path.ChangeExtension(StoredReport(), null) + "_big.mp4"))
      {
        Assert.Equal(new FileInfo(sample).Length, stored.Length);
        stored.Seek(-1, SeekOrigin.End);
        Assert.Equal(7, stored.ReadByte());
      }
    }

    [Fact]
    public void RetryRunsTheUploadAgainUntilItWorks()
    {
      // With the server stopped, the first submit cannot connect, which gives the
      // unexpected-exception box.
      server.Stop();
      var failures = 0;
      Run(form => Submit(form, "", "It crashes"), text =>
      {
        failures++;
        if (failures == 1)
        {
          // The service is back, but a file stands where the folder must go.
          StartServer();
          Directory.CreateDirectory(Samples);
          foreach (var folder in FolderNames())
          {
            // An empty file at each candidate folder name makes create_folder answer 409
            // path/conflict/file.
            File.WriteAllText(folder, "");
          }
        }
        else if (failures == 2)
        {
          foreach (var folder in FolderNames())
          {
            File.Delete(folder);
          }
        }
        // The third box is the thanks box, which closes with OK.
        return failures < 3 ? "Retry" : "OK";
      });
      Assert.Equal(3, boxes.Count);
      Assert.StartsWith("Error: Unexpected exception: ", boxes[0]);
      Assert.StartsWith("Error: Create sample folder failed: path/conflict/file", boxes[1]);
      Assert.Equal(": Thanks for your report/suggestion!", boxes[2]);
      Assert.Equal("\nIt crashes", File.ReadAllText(StoredReport()));
    }

    [Fact]
    public void CancelClosesWithNothingStored()
    {
      // A file where the samples' parent folder must go makes the service fail.
      Directory.CreateDirectory(root);
      File.WriteAllText(Samples, "");
      Run(form => Submit(form, "", "It crashes"), text => "Cancel");
      var box = Assert.Single(boxes);
      // The box carries the status and the request URI taken from HttpException.
      Assert.StartsWith("Error: Sampler RPC Exception Status: 500, Msg: ", box);
      Assert.Contains("ReqUri: " + Url + "files/create_folder", box);
      // Only the blocking file remains, so neither a report nor a sample was stored.
      Assert.Equal(new[] { Samples }, Directory.GetFileSystemEntries(root));
    }
  }
}
