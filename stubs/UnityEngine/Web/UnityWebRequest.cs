// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest and its handlers: real HTTP through System.Net.Http
// on a background task; the result lands on the engine loop (Engine.Post), as Unity completes requests on its main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
  /// <summary>
  /// The 0.5 for uploadProgress below is fixed while a request runs. Unity instead reports the
  /// fraction of the body actually uploaded.
  /// </summary>
  public class UnityWebRequestAsyncOperation : AsyncOperation
  {
    public UnityWebRequest webRequest { get; internal set; }
  }

  public class UnityWebRequest : IDisposable
  {
    public const string kHttpVerbGET = "GET";
    public const string kHttpVerbHEAD = "HEAD";
    public const string kHttpVerbPOST = "POST";
    public const string kHttpVerbPUT = "PUT";
    public const string kHttpVerbDELETE = "DELETE";

    internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });

    private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
    private Dictionary<string, string> _responseHeaders;
    private CancellationTokenSource _cancel;
    private UnityWebRequestAsyncOperation _operation;
    private volatile float _downloadProgress;

    public UnityWebRequest() { method = kHttpVerbGET; }
    public UnityWebRequest(string url) : this() { this.url = url; }
    public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

    public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
    {
      this.url = url;
      this.method = method;
      this.downloadHandler = downloadHandler;
      this.uploadHandler = uploadHandler;
    }

    public string url { get; set; }
    public string method { get; set; }
    public int timeout { get; set; }
    /// <summary>
    /// chunkedTransfer, redirectLimit and useHttpContinue are stored but never read here, so
    /// redirects follow the HttpClient's own settings. Unity applies all three to the transfer.
    /// </summary>
    public bool chunkedTransfer { get; set; }
    public int redirectLimit { get; set; } = 32;
    public bool useHttpContinue { get; set; } = true;
    public DownloadHandler downloadHandler { get; set; }
    public UploadHandler uploadHandler { get; set; }
    public bool disposeDownloadHandlerOnDispose { get; set; } = true;

    public bool isDone { get; private set; }
    public bool isNetworkError { get; private set; }
    public bool isHttpError { get { return responseCode >= 400; } }
    public bool isModifiable { get { return _operation == null; } }
    public string error { get; private set; }
    public long responseCode { get; private set; }
    public float downloadProgress { get { return isDone ? 1f : _downloadProgress; } }
    public float uploadProgress { get { return _operation == null ? 0f : isDone ? 1f : 0.5f; } }
    public ulong downloadedBytes { get; private set; }
    public ulong uploadedBytes { get; private set; }

    public void SetRequestHeader(string name, string value) { _headers[name] = value; }
    public string GetRequestHeader(string name) { return _headers.TryGetValue(name, out string v) ? v : null; }

    public string GetResponseHeader(string name)
    {
      if (_responseHeaders == null) return null;
      foreach (var p in _responseHeaders) if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
      return null;
    }

    public Dictionary<string, string> GetResponseHeaders() { return _responseHeaders; }

    public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null); }
    public static UnityWebRequest Head(string uri) { return new UnityWebRequest(uri, kHttpVerbHEAD); }
    public static UnityWebRequest Delete(string uri) { return new UnityWebRequest(uri, kHttpVerbDELETE); }

    public static UnityWebRequest Put(string uri, byte[] bodyData)
    {
      return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
    }

    public static UnityWebRequest Put(string uri, string bodyData) { return Put(uri, Encoding.UTF8.GetBytes(bodyData)); }

    /// <summary>A form-encoded POST of the string, as Unity's Post(url, string) sends it.</summary>
    public static UnityWebRequest Post(string uri, string postData)
    {
      var upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" };
      return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
    }

    public static UnityWebRequest Post(string uri, WWWForm formData)
    {
      var upload = new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] };
      return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
    }

    public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
    {
      var form = new WWWForm();
      foreach (var p in formFields) form.AddField(p.Key, p.Value);
      return Post(uri, form);
    }

    public static UnityWebRequest GetTexture(string uri) { return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerTexture(), null); }

    public static UnityWebRequest GetAssetBundle(string uri) { return GetAssetBundle(uri, 0u); }

    public static UnityWebRequest GetAssetBundle(string uri, uint crc)
    {
      return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
    }

    public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc)
    {
      return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerAssetBundle(uri, version, crc), null);
    }

    public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc)
    {
      return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerAssetBundle(uri, hash, crc), null);
    }

    public static string EscapeURL(string s) { return WWW.EscapeURL(s); }
    public static string UnEscapeURL(string s) { return WWW.UnEscapeURL(s); }

    /// <summary>The 2017 API: starts the request.</summary>
    public AsyncOperation Send() { return SendWebRequest(); }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
      if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
      _operation = new UnityWebRequestAsyncOperation { webRequest = this };
      _cancel = new CancellationTokenSource();
      if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
      var handler = downloadHandler;
      if (handler is DownloadHandlerAssetBundle bundleHandler && bundleHandler.TryFromCache())
      {
        Engine.Post(() => Complete(200, null, null, null));
        return _operation;
      }
      System.Threading.Tasks.Task.Run(() => Run(_cancel.Token));
      return _operation;
    }

    private async System.Threading.Tasks.Task Run(CancellationToken token)
    {
      try
      {
        var uri = new Uri(url);
        if (uri.IsFile)
        {
          byte[] fileData = await File.ReadAllBytesAsync(uri.LocalPath, token);
          Engine.Post(() => Complete(200, fileData, null, null));
          return;
        }
        using (var request = new HttpRequestMessage(new HttpMethod(method), uri))
        {
          if (uploadHandler != null && uploadHandler.data != null)
          {
            request.Content = new ByteArrayContent(uploadHandler.data);
            if (uploadHandler.contentType != null)
              request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
          }
          foreach (var h in _headers)
            if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
              request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
          using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
          {
            var headers = new Dictionary<string, string>();
            foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
            long? length = response.Content.Headers.ContentLength;
            var buffer = new MemoryStream();
            using (Stream body = await response.Content.ReadAsStreamAsync(token))
            {
              var chunk = new byte[16384];
              int read;
              while ((read = await body.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
              {
                buffer.Write(chunk, 0, read);
                if (length > 0) _downloadProgress = Math.Min(0.99f, (float)buffer.Length / length.Value);
              }
            }
            byte[] data = buffer.ToArray();
            long code = (long)response.StatusCode;
            string httpError = code >= 400 ? "HTTP/1.1 " + code + " " + response.ReasonPhrase : null;
            Engine.Post(() => Complete(code, data, headers, httpError));
          }
        }
      }
      catch (OperationCanceledException)
      {
        string reason = _aborted ? "Request aborted" : "Request timeout";
        Engine.Post(() => Fail(reason));
      }
      catch (Exception e)
      {
        string reason = e is HttpRequestException || e is IOException || e is UriFormatException ? "Cannot connect to destination host" : e.Message;
        Engine.Post(() => Fail(reason));
      }
    }

    private volatile bool _aborted;

    private void Complete(long code, byte[] data, Dictionary<string, string> headers, string httpError)
    {
      if (isDone) return;
      responseCode = code;
      _responseHeaders = headers;
      error = httpError;
      downloadedBytes = (ulong)(data?.Length ?? 0);
      uploadedBytes = (ulong)(uploadHandler?.data?.Length ?? 0);
      if (downloadHandler != null)
      {
        // A bundle handler reads nothing from an error reply (the body is the server's error page).
        string handlerError = downloadHandler.Receive(httpError != null && downloadHandler is DownloadHandlerAssetBundle ? null : data);
        if (handlerError != null && error == null) error = handlerError;
      }
      isDone = true;
      _operation.SetDone();
    }

    private void Fail(string reason)
    {
      if (isDone) return;
      isNetworkError = true;
      error = reason;
      responseCode = 0;
      downloadHandler?.Receive(null);
      isDone = true;
      _operation.SetDone();
    }

    public void Abort()
    {
      if (isDone || _cancel == null) return;
      _aborted = true;
      _cancel.Cancel();
    }

    public void Dispose()
    {
      if (!isDone && _cancel != null) Abort();
      if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
      uploadHandler?.Dispose();
    }
  }

  public abstract class DownloadHandler : IDisposable
  {
    private byte[] _data;

    public bool isDone { get; private set; }
    public byte[] data { get { return _data; } }
    public string text { get { return _data == null ? null : Encoding.UTF8.GetString(_data); } }

    /// <summary>Takes the finished body (null on a network error); returns an error text if the handler rejects it.</summary>
    internal virtual string Receive(byte[] body)
    {
      _data = body ?? new byte[0];
      isDone = true;
      return null;
    }

    public virtual void Dispose() { }
  }

  public sealed class DownloadHandlerBuffer : DownloadHandler
  {
    public static string GetContent(UnityWebRequest www) { return www.downloadHandler?.text; }
  }

  public sealed class DownloadHandlerTexture : DownloadHandler
  {
    private Texture2D _texture;

    public DownloadHandlerTexture() { }
    /// <summary>
    /// The readable flag is ignored in this stub. In Unity it decides whether the texture's pixels
    /// stay readable from script.
    /// </summary>
    public DownloadHandlerTexture(bool readable) { }

    public Texture2D texture
    {
      get
      {
        if (_texture == null && data != null && data.Length > 0)
        {
          var tex = new Texture2D(2, 2);
          if (tex.LoadImage(data)) _texture = tex;
        }
        return _texture;
      }
    }

    public static Texture2D GetContent(UnityWebRequest www) { return ((DownloadHandlerTexture)www.downloadHandler).texture; }
  }

  /// <summary>Builds the AssetBundle from the downloaded bytes; with a version hash the bytes are kept in the
  /// cache (Caching) and a later request for the same version loads from there without the network.</summary>
  public sealed class DownloadHandlerAssetBundle : DownloadHandler
  {
    private readonly string _url;
    private readonly Hash128 _hash;
    private readonly uint _crc;
    private AssetBundle _bundle;

    public DownloadHandlerAssetBundle(string url, uint crc) { _url = url; _crc = crc; }
    public DownloadHandlerAssetBundle(string url, uint version, uint crc) : this(url, Caching.VersionHash(version), crc) { }
    public DownloadHandlerAssetBundle(string url, Hash128 hash, uint crc) { _url = url; _hash = hash; _crc = crc; }

    public AssetBundle assetBundle { get { return _bundle; } }

    internal bool TryFromCache()
    {
      if (!_hash.isValid || !Caching.IsVersionCached(_url, _hash)) return false;
      byte[] cached = Caching.Read(_url, _hash);
      if (cached == null) return false;
      Caching.MarkAsUsed(_url, _hash);
      base.Receive(cached);
      _bundle = AssetBundle.LoadFromMemory(cached, _crc);
      return true;
    }

    internal override string Receive(byte[] body)
    {
      if (isDone) return _bundle == null ? "The AssetBundle could not be loaded" : null;
      base.Receive(body);
      if (body == null) return null;
      _bundle = AssetBundle.LoadFromMemory(body, _crc);
      if (_bundle == null) return "The downloaded data is not a valid AssetBundle";
      if (_hash.isValid) Caching.Store(_url, _hash, body);
      return null;
    }

    public static AssetBundle GetContent(UnityWebRequest www) { return ((DownloadHandlerAssetBundle)www.downloadHandler).assetBundle; }
  }

  public abstract class UploadHandler : IDisposable
  {
    public byte[] data { get; protected set; }
    public string contentType { get; set; }
    /// <summary>
    /// This is always 1 in this stub, whereas Unity's handler reports how much of the data has been
    /// sent.
    /// </summary>
    public float progress { get { return 1f; } }
    public virtual void Dispose() { }
  }

  public sealed class UploadHandlerRaw : UploadHandler
  {
    public UploadHandlerRaw(byte[] data)
    {
      this.data = data;
      contentType = "application/octet-stream";
    }
  }
}
