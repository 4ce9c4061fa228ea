// Stand-in for the storage service's client library, with only the members that
// BugReporter.MainForm calls. Each route is an HTTP POST, through the HttpClient handed in
// DropboxClientConfig, to the storage stand-in (stubs/StorageServer) at the address in the
// environment variable STORAGE_URL, default http://127.0.0.1:8750/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using VideoReporter.Api.FileProperties;
using VideoReporter.Api.Files;

namespace VideoReporter.Api
{
  public class DropboxClientConfig
  {
    public HttpClient HttpClient { get; set; }
  }

  public class DropboxClient
  {
    public DropboxClient(string token, DropboxClientConfig config)
    {
      Files = new FilesRoutes(token, config.HttpClient);
    }

    public FilesRoutes Files { get; private set; }
  }

  /// <summary>
  /// A route's own error; Message is the service's error summary.
  /// </summary>
  public class ApiException<TError> : Exception
  {
    public ApiException(string summary) : base(summary)
    {
    }
  }

  public class HttpException : Exception
  {
    public HttpException(int statusCode, string message, Uri requestUri) : base(message)
    {
      StatusCode = statusCode;
      RequestUri = requestUri;
    }

    public int StatusCode { get; private set; }

    public Uri RequestUri { get; private set; }
  }
}

namespace VideoReporter.Api.FileProperties
{
  public class PropertyGroup
  {
  }
}

namespace VideoReporter.Api.Files
{
  public class WriteMode
  {
    public sealed class Overwrite : WriteMode
    {
      public static readonly Overwrite Instance = new Overwrite();
    }
  }

  public class UploadSessionType
  {
  }

  public class UploadSessionStartResult
  {
    public string SessionId { get; set; }
  }

  public class UploadSessionCursor
  {
    public UploadSessionCursor(string sessionId, ulong offset)
    {
      SessionId = sessionId;
      Offset = offset;
    }

    public string SessionId { get; private set; }

    public ulong Offset { get; private set; }
  }

  public class CommitInfo
  {
    public CommitInfo(string path)
    {
      Path = path;
    }

    public string Path { get; private set; }
  }

  public class CreateFolderArg
  {
    /// <summary>
    /// autorename is dropped in this stub, so a folder that already exists always fails with 409.
    /// With the public client, true asks the service to pick a free name instead.
    /// </summary>
    public CreateFolderArg(string path, bool autorename)
    {
      Path = path;
    }

    public string Path { get; private set; }
  }

  public class CreateFolderError
  {
  }

  public class FilesRoutes
  {
    readonly string token;
    readonly HttpClient httpClient;
    readonly Uri baseUri = new Uri(Environment.GetEnvironmentVariable("STORAGE_URL") ?? "http://127.0.0.1:8750/");

    public FilesRoutes(string token, HttpClient httpClient)
    {
      this.token = token;
      this.httpClient = httpClient;
    }

    // The stand-in always overwrites; the other arguments keep the route's form.
    public Task UploadAsync(string path, WriteMode mode, bool autorename, DateTime? clientModified, bool mute, IEnumerable<PropertyGroup> propertyGroups, bool strictConflict, Stream body)
    {
      return Post("files/upload?path=" + Uri.EscapeDataString(path), body);
    }

    public async Task<UploadSessionStartResult> UploadSessionStartAsync(bool close, UploadSessionType sessionType, Stream body)
    {
      return new UploadSessionStartResult { SessionId = await Post("files/upload_session/start", body) };
    }

    public Task UploadSessionAppendV2Async(UploadSessionCursor cursor, bool close, Stream body)
    {
      return Post("files/upload_session/append?" + Query(cursor), body);
    }

    public Task UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, Stream body)
    {
      return Post("files/upload_session/finish?" + Query(cursor) + "&path=" + Uri.EscapeDataString(commit.Path), body);
    }

    public async Task CreateFolderV2Async(CreateFolderArg arg)
    {
      try
      {
        await Post("files/create_folder?path=" + Uri.EscapeDataString(arg.Path), Stream.Null);
      }
      catch (HttpException e) when (e.StatusCode == 409)
      {
        throw new ApiException<CreateFolderError>(e.Message);
      }
    }

    static string Query(UploadSessionCursor cursor)
    {
      return "session_id=" + Uri.EscapeDataString(cursor.SessionId) + "&offset=" + cursor.Offset;
    }

    // Returns the answer's text; a non-success status throws HttpException with that text.
    async Task<string> Post(string route, Stream body)
    {
      var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, route));
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
      request.Content = new StreamContent(body);
      using (var response = await httpClient.SendAsync(request))
      {
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
          throw new HttpException((int) response.StatusCode, text, request.RequestUri);
        }
        return text;
      }
    }
  }
}
