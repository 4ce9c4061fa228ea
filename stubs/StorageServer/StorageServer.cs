// Stand-in for the storage service, on this machine only: an HTTP server at the address in the
// environment variable STORAGE_URL (default http://127.0.0.1:8750/) that answers the routes of
// the client stand-in (stubs/VideoReporter.Api) by keeping folders and files under the folder
// given as its argument. Sign-in is not rebuilt: the bearer token is not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StorageServer
{
  public class Server
  {
    readonly HttpListener listener = new HttpListener();
    readonly string root;
    // Upload session id to the file that holds the bytes received so far.
    readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

    public Server(string url, string root)
    {
      this.root = root;
      listener.Prefixes.Add(url);
    }

    static void Main(string[] args)
    {
      var url = Environment.GetEnvironmentVariable("STORAGE_URL") ?? "http://127.0.0.1:8750/";
      new Server(url, args[0]).Start();
      Console.WriteLine("Storage stand-in at " + url + ", keeping files under " + Path.GetFullPath(args[0]));
      Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
      listener.Start();
      new Thread(() =>
      {
        while (listener.IsListening)
        {
          try
          {
            Answer(listener.GetContext());
          }
          catch (Exception)
          {
            // Stopped, or the caller went away before the answer.
          }
        }
      }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      listener.Stop();
    }

    void Answer(HttpListenerContext context)
    {
      var query = context.Request.QueryString;
      var body = context.Request.InputStream;
      var status = 200;
      var text = "";
      try
      {
        var route = context.Request.Url.AbsolutePath;
        string part = null;
        if (route == "/files/create_folder")
        {
          var folder = Local(query["path"]);
          if (Directory.Exists(folder) || File.Exists(folder))
          {
            status = 409;
            text = Directory.Exists(folder) ? "path/conflict/folder/" : "path/conflict/file/";
          }
          else
          {
            Directory.CreateDirectory(folder);
          }
        }
        else if (route == "/files/upload")
        {
          Save(body, Local(query["path"]), FileMode.Create);
        }
        else if (route == "/files/upload_session/start")
        {
          text = Guid.NewGuid().ToString("N");
          sessions[text] = Path.GetTempFileName();
          Save(body, sessions[text], FileMode.Create);
        }
        else if (!route.StartsWith("/files/upload_session/") || !sessions.TryGetValue(query["session_id"] ?? "", out part))
        {
          status = 404;
          text = "not_found/";
        }
        else if (new FileInfo(part).Length != long.Parse(query["offset"]))
        {
          status = 409;
          text = "incorrect_offset/" + new FileInfo(part).Length;
        }
        else
        {
          Save(body, part, FileMode.Append);
          if (route == "/files/upload_session/finish")
          {
            var target = Local(query["path"]);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(part, target, true);
            File.Delete(part);
            sessions.Remove(query["session_id"]);
          }
        }
      }
      catch (Exception e)
      {
        status = 500;
        text = e.Message;
      }
      var bytes = Encoding.UTF8.GetBytes(text);
      context.Response.StatusCode = status;
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
      context.Response.Close();
    }

    string Local(string path)
    {
      return Path.Combine(root, path.TrimStart('/'));
    }

    static void Save(Stream body, string path, FileMode mode)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var file = new FileStream(path, mode))
      {
        body.CopyTo(file);
      }
    }
  }
}
