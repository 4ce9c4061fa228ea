/*
 * A dialog collects an optional email, a required description and an optional sample file, then
 * uploads them to Dropbox under a folder named for the current minute. The Submit handler
 * validates the input and copies the fields into plain string fields on the UI thread. It then
 * starts a background thread that blocks on Run, which builds the client, creates the folder,
 * uploads a text file, and then uploads the sample in chunks. Failures are stored in errorMessage
 * instead of being thrown. When the thread ends, UpdateFinished runs on the UI thread and either
 * offers a retry or closes the form.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VideoReporter.Api.Files;
using VideoReporter.Api.FileProperties;
using VideoReporter.Api;

namespace BugReporter
{
  public class MainForm : Form
  {
    /// <summary>
    /// Set on submit when a path was chosen, and decides whether Worker calls ChunkUpload.
    /// </summary>
    bool hasFile;
    /// <summary>
    /// Null or empty means success; the worker steps write it and UpdateFinished reads it after the
    /// thread marshals back.
    /// </summary>
    string errorMessage;
    // The fields as submitted, read on the UI thread for the worker.
    string email;
    string description;
    string sampleFile;

    private System.ComponentModel.IContainer components = null;
    private Label labelEmail;
    private TextBox textEmail;
    private Label labelDescription;
    private TextBox textDescription;
    private Label labelFile;
    private TextBox textFile;
    private Button buttonSelectFile;
    private ProgressBar progressUpload;
    private TextBox textThanking;
    private Button buttonSubmit;
    private OpenFileDialog openFileDialog;

    public MainForm()
    {
      InitializeComponent();
    }

    private void ButtonSelectFile_Click(object sender, EventArgs e)
    {
      if (openFileDialog.ShowDialog() == DialogResult.OK)
      {
        textFile.Text = openFileDialog.FileName;
      }
    }

    private void ButtonSubmit_Click(object sender, EventArgs e)
    {
      // Allows word runs joined by -, + or . on each side of @, and requires at least one dotted
      // segment after it. An empty email skips this check entirely.
      const string EmailFormat = @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$";
      if (textEmail.TextLength > 0 && !Regex.IsMatch(textEmail.Text, EmailFormat))
      {
        MessageBox.Show("Please enter a valid email address.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      if (textDescription.TextLength < 1)
      {
        MessageBox.Show("Please enter the bug description or your suggestion.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      
      // Submit is never re-enabled, because the form closes once the upload finishes or is
      // cancelled.
      buttonSubmit.Enabled = false;
      hasFile = textFile.TextLength > 0;
      email = textEmail.Text;
      description = textDescription.Text;
      sampleFile = textFile.Text;
      
      StartProcess();
    }
    
    private void StartProcess()
    {
      errorMessage = null;
      // Wait blocks only this thread, so the UI stays responsive during the upload.
      Thread processThread = new Thread(() =>
      {
        try
        {
          Task.Run(Run).Wait();
        }
        catch (Exception ex)
        {
          // Wait wraps any failure in an AggregateException, so this message is the wrapper's
          // message.
          errorMessage = "Unexpected exception: " + ex.Message;
        }
        // A dialog closed during the upload has nothing left to update.
        if (IsHandleCreated)
        {
          BeginInvoke(new UploadFinishedDelegate(UpdateFinished));
        }
      });
      processThread.Start();
    }
    
    private void UpdateFinished()
    {
      if (!string.IsNullOrEmpty(errorMessage))
      {
        if (MessageBox.Show(errorMessage, "Error", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
        {
          // A retry re-runs the whole sequence, including the folder and a new GUID prefix, so
          // files from the failed attempt are not reused.
          StartProcess();
          return;
        }
        Close();
        return;
      }
      MessageBox.Show("Thanks for your report/suggestion!");
      Close();
    }

    async Task TextUpload(DropboxClient client, string folder, string prefix)
    {
      string fileName = prefix + ".txt";
      // The email comes first, then the description after a newline; an empty email leaves a
      // leading newline.
      string content = email + "\n" + description;
      using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content)))
      {
        await client.Files.UploadAsync(folder + "/" + fileName, WriteMode.Overwrite.Instance, false, null, false, null, false, stream);
      }
    }

    async Task ChunkUpload(DropboxClient client, string folder, string prefix)
    {
      string filePath = sampleFile;
      using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
      {
        // The file is sent in 128 KiB pieces, each wrapped in a MemoryStream over the shared
        // buffer.
        var chunkSize = 128 * 1024;

        byte[] buffer = new byte[chunkSize];
        long readOffset = 0;
        var lastProgress = 0;
        var total = stream.Length;
        string sessionId = null;
        string filename = prefix + "_" + System.IO.Path.GetFileName(filePath);

        // Each cursor offset is the count of bytes already sent. For a 300 KiB file, chunk one
        // starts the session, chunk two appends at 131072, and the 44 KiB chunk three finishes at
        // 262144. An empty file skips the loop and uploads nothing.
        while (readOffset < total)
        {
          var bytesRead = stream.Read(buffer, 0, chunkSize);
          using (var memStream = new System.IO.MemoryStream(buffer, 0, bytesRead))
          {
            if (readOffset == 0)
            {
              var res = await client.Files.UploadSessionStartAsync(false, null, memStream);
              sessionId = res.SessionId;
              // A sample of one chunk is finished at once, with an empty body.
              if (bytesRead >= total)
              {
                await client.Files.UploadSessionFinishAsync(new UploadSessionCursor(sessionId, (ulong) bytesRead), new CommitInfo(folder + "/" + filename), System.IO.Stream.Null);
              }
            }
            else
            {
              var cursor = new UploadSessionCursor(sessionId, (ulong) readOffset);
              if (readOffset + bytesRead >= total)
              {
                await client.Files.UploadSessionFinishAsync(cursor, new CommitInfo(folder + "/" + filename), memStream);
              }
              else
              {
                await client.Files.UploadSessionAppendV2Async(cursor, false, memStream);
              }
            }
          }

          readOffset += bytesRead;
          // Percentages are integers that are posted only when they change. In the 300 KiB
          // example, the bar moves to 42, 85 and then 100.
          var progress = (int)((readOffset * 100L) / total);
          if (progress != lastProgress)
          {
            // The ProgressBar must be changed on the UI thread, so the value is posted instead of
            // set here.
            BeginInvoke(new UpdateDelegate(UpdateProgress), progress);
            lastProgress = progress;
          }
        }
      }
    }

    void UpdateProgress(int progress)
    {
      // Values stay within 0 to 100, the bar's default range.
      progressUpload.Value = progress;
    }

    async Task<bool> CreateFolder(DropboxClient client, string path)
    {
      var arg = new CreateFolderArg(path, false);
      try
      {
        await client.Files.CreateFolderV2Async(arg);
        return true;
      }
      catch (ApiException<CreateFolderError> e)
      {
        // An existing folder counts as success, so reports made in the same minute share one
        // folder.
        const string ErrPrefix = "path/conflict/folder";
        var folderExists = e.Message.StartsWith(ErrPrefix);
        if (folderExists)
          return true;
        errorMessage = "Create sample folder failed: " + e.Message;
        return false;
      }
    }

    async Task Worker(DropboxClient client)
    {
      // Local time in month-day.hour-minute form names the folder.
      var folderTime = DateTime.Now.ToString("MMdd.HHmm");
      const string FolderPrefix = "/VideoConverterSamples/bugs_";
      var fileFolder = FolderPrefix + folderTime;

      var folderReady = await CreateFolder(client, fileFolder);
      if (folderReady)
      {
        // Characters 26 to 35 of the 36-character GUID string give 10 hex digits. The text file
        // and the sample share this prefix.
        var filePrefix = Guid.NewGuid().ToString().Substring(26);
        
        // first, text file
        await TextUpload(client, fileFolder, filePrefix);

        if (hasFile)
        {
          // This is reached only if the text upload did not throw.
          await ChunkUpload(client, fileFolder, filePrefix);
        }
      }
    }

    async Task<int> Run() {
      DropboxCertHelper.InitializeCertPinning();

      var webRequestHandler = new WebRequestHandler();
      // Each read or write may stall for 10 seconds, while a whole request may take up to 20
      // minutes.
      webRequestHandler.ReadWriteTimeout = 10000;

      var httpClient = new HttpClient(webRequestHandler);
      httpClient.Timeout = TimeSpan.FromMinutes(20);

      try
      {
        var config = new DropboxClientConfig
        {
          HttpClient = httpClient,
        };

        var token = DropboxCertHelper.Token;

        var client = new DropboxClient(token, config);
        await Worker(client);

      }
      catch (HttpException e)
      {
        errorMessage = string.Format("Sampler RPC Exception Status: {0}, Msg: {1}, ReqUri: {2}", e.StatusCode, e.Message, e.RequestUri);
      }
      return 0;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      labelEmail = new Label();
      textEmail = new TextBox();
      labelDescription = new Label();
      textDescription = new TextBox();
      labelFile = new Label();
      textFile = new TextBox();
      buttonSelectFile = new Button();
      progressUpload = new ProgressBar();
      textThanking = new TextBox();
      buttonSubmit = new Button();
      openFileDialog = new OpenFileDialog();
      SuspendLayout();

      labelEmail.AutoSize = true;
      labelEmail.Location = new Point(13, 15);
      labelEmail.Name = "labelEmail";
      labelEmail.Size = new Size(71, 12);
      labelEmail.TabIndex = 0;
      labelEmail.Text = "Your email:";

      textEmail.Location = new Point(120, 12);
      textEmail.Name = "textEmail";
      textEmail.Size = new Size(469, 21);
      textEmail.TabIndex = 1;

      labelDescription.Location = new Point(13, 48);
      labelDescription.Name = "labelDescription";
      labelDescription.Size = new Size(101, 26);
      labelDescription.TabIndex = 2;
      labelDescription.Text = "Bug description or suggestion:";

      textDescription.Location = new Point(120, 45);
      textDescription.Multiline = true;
      textDescription.Name = "textDescription";
      textDescription.Size = new Size(469, 177);
      textDescription.TabIndex = 3;

      labelFile.AutoSize = true;
      labelFile.Location = new Point(13, 239);
      labelFile.Name = "labelFile";
      labelFile.Size = new Size(77, 12);
      labelFile.TabIndex = 2;
      labelFile.Text = "Source file:";

      textFile.Location = new Point(120, 236);
      textFile.Name = "textFile";
      textFile.ReadOnly = true;
      textFile.Size = new Size(351, 21);
      textFile.TabIndex = 4;

      buttonSelectFile.Location = new Point(485, 234);
      buttonSelectFile.Name = "buttonSelectFile";
      buttonSelectFile.Size = new Size(104, 23);
      buttonSelectFile.TabIndex = 5;
      buttonSelectFile.Text = "Select file";
      buttonSelectFile.UseVisualStyleBackColor = true;
      buttonSelectFile.Click += new EventHandler(ButtonSelectFile_Click);

      progressUpload.Location = new Point(120, 263);
      progressUpload.Name = "progressUpload";
      progressUpload.Size = new Size(469, 18);
      progressUpload.TabIndex = 6;

      textThanking.BackColor = SystemColors.Control;
      textThanking.BorderStyle = BorderStyle.None;
      textThanking.Location = new Point(120, 291);
      textThanking.Multiline = true;
      textThanking.Name = "textThanking";
      textThanking.ReadOnly = true;
      textThanking.Size = new Size(469, 34);
      textThanking.TabIndex = 7;
      textThanking.Text = "Thank you for submitting! If you are not a registered user, please leave your email. Once we confirm the bug, you will be given a product license.";

      buttonSubmit.Location = new Point(505, 326);
      buttonSubmit.Name = "buttonSubmit";
      buttonSubmit.Size = new Size(84, 28);
      buttonSubmit.TabIndex = 8;
      buttonSubmit.Text = "Submit";
      buttonSubmit.UseVisualStyleBackColor = true;
      buttonSubmit.Click += new EventHandler(ButtonSubmit_Click);

      openFileDialog.Filter = "Video files|*.mp4;*.mov;*.webm;*.mkv;*.avi;*.m2ts;*.mpg;*.mpeg;*.wmv;*.asf;*.m4v;*.mxf;*.swf;*.flv;*.ogv;*.vob;*.3gp;*.3g2|All files|*.*";

      AutoScaleDimensions = new SizeF(6F, 12F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new Size(601, 365);
      Controls.Add(buttonSubmit);
      Controls.Add(textThanking);
      Controls.Add(progressUpload);
      Controls.Add(buttonSelectFile);
      Controls.Add(textFile);
      Controls.Add(textDescription);
      Controls.Add(labelFile);
      Controls.Add(labelDescription);
      Controls.Add(textEmail);
      Controls.Add(labelEmail);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "MainForm";
      ShowInTaskbar = false;
      Text = "Video Converter Bug Reporter";
      ResumeLayout(false);
      PerformLayout();
    }

    /// <summary>
    /// These delegates let the worker thread post calls to UpdateFinished and UpdateProgress
    /// through BeginInvoke.
    /// </summary>
    private delegate void UploadFinishedDelegate();

    private delegate void UpdateDelegate(int progress);
  }
}
