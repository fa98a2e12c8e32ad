// Stand-in for Unity's UnityEngine.WWW and WWWForm: a WWW is a real HTTP request (through UnityWebRequest) that a
// coroutine can yield until it is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
  public class WWW : CustomYieldInstruction, IDisposable
  {
    private readonly UnityWebRequest _request;
    private Texture2D _texture;

    public WWW(string url) : this(url, null, null) { }

    public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }

    public WWW(string url, byte[] postData) : this(url, postData, null) { }

    public WWW(string url, byte[] postData, Dictionary<string, string> headers)
    {
      this.url = url;
      _request = new UnityWebRequest(url, postData == null ? UnityWebRequest.kHttpVerbGET : UnityWebRequest.kHttpVerbPOST,
        new DownloadHandlerBuffer(), postData == null ? null : new UploadHandlerRaw(postData) { contentType = "application/x-www-form-urlencoded" });
      if (headers != null)
        foreach (var h in headers)
        {
          if (h.Key == "Content-Type" && _request.uploadHandler != null) _request.uploadHandler.contentType = h.Value;
          else _request.SetRequestHeader(h.Key, h.Value);
        }
      _request.SendWebRequest();
    }

    public string url { get; private set; }
    public bool isDone { get { return _request.isDone; } }
    public float progress { get { return _request.downloadProgress; } }
    public float uploadProgress { get { return _request.uploadProgress; } }
    public int bytesDownloaded { get { return (int)_request.downloadedBytes; } }
    public override bool keepWaiting { get { return !_request.isDone; } }

    /// <summary>null on success; the network or HTTP error otherwise.</summary>
    public string error
    {
      get
      {
        if (!_request.isDone) return null;
        if (_request.isNetworkError) return _request.error;
        return _request.responseCode >= 400 ? _request.responseCode + " " + ((HttpStatusCode)_request.responseCode) : null;
      }
    }

    public byte[] bytes { get { return _request.isDone ? _request.downloadHandler.data ?? new byte[0] : new byte[0]; } }
    public string text { get { return _request.isDone ? _request.downloadHandler.text ?? "" : ""; } }

    public Dictionary<string, string> responseHeaders
    {
      get { return _request.GetResponseHeaders() ?? new Dictionary<string, string>(); }
    }

    public Texture2D texture
    {
      get
      {
        if (_texture == null)
        {
          _texture = new Texture2D(2, 2);
          if (isDone) _texture.LoadImage(bytes);
        }
        return _texture;
      }
    }

    /// <summary>
    /// This returns the same readable texture as texture, whereas Unity's textureNonReadable gives
    /// one whose pixels can't be read from script.
    /// </summary>
    public Texture2D textureNonReadable { get { return texture; } }

    public AssetBundle assetBundle { get { return isDone ? AssetBundle.LoadFromMemory(bytes) : null; } }

    public void LoadImageIntoTexture(Texture2D tex)
    {
      if (isDone) tex.LoadImage(bytes);
    }

    public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }
    /// <summary>
    /// The Encoding arguments of EscapeURL and UnEscapeURL are ignored, and UTF-8 form encoding is
    /// always used. Unity escapes with the given encoding.
    /// </summary>
    public static string EscapeURL(string s, Encoding e) { return s == null ? null : WebUtility.UrlEncode(s); }
    public static string UnEscapeURL(string s) { return s == null ? null : WebUtility.UrlDecode(s); }
    public static string UnEscapeURL(string s, Encoding e) { return UnEscapeURL(s); }

    public void Dispose() { _request.Dispose(); }
  }

  public class WWWForm
  {
    private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

    public void AddField(string fieldName, string value) { _fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
    public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }

    public Dictionary<string, string> headers
    {
      get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
    }

    public byte[] data
    {
      get
      {
        var sb = new StringBuilder();
        foreach (var f in _fields)
        {
          if (sb.Length > 0) sb.Append('&');
          sb.Append(WebUtility.UrlEncode(f.Key)).Append('=').Append(WebUtility.UrlEncode(f.Value));
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
      }
    }
  }
}
