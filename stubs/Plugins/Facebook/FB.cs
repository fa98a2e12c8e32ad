// Stand-in for the Facebook SDK for Unity (Facebook.Unity): a local sign-in with a fixed test identity and a Graph API that answers for that user.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
  public delegate void InitDelegate();

  public delegate void HideUnityDelegate(bool isUnityShown);

  public delegate void FacebookDelegate<T>(T result) where T : IResult;

  public enum HttpMethod
  {
    GET,
    POST,
    DELETE
  }

  public interface IResult
  {
    string Error { get; }
    bool Cancelled { get; }
    string RawResult { get; }
  }

  public interface ILoginResult : IResult
  {
    AccessToken AccessToken { get; }
  }

  public interface IGraphResult : IResult
  {
  }

  public class AccessToken
  {
    public AccessToken(string tokenString, string userId, IEnumerable<string> permissions)
    {
      TokenString = tokenString;
      UserId = userId;
      Permissions = new List<string>(permissions);
    }

    public static AccessToken CurrentAccessToken { get; internal set; }

    public string TokenString { get; private set; }
    public string UserId { get; private set; }
    public IEnumerable<string> Permissions { get; private set; }
  }

  internal class Result : ILoginResult, IGraphResult
  {
    public string Error { get; set; }
    public bool Cancelled { get; set; }
    public string RawResult { get; set; }
    public AccessToken AccessToken { get; set; }
  }

  public static class FB
  {
    /// <summary>The identity every stand-in sign-in logs in as.</summary>
    public const string LocalUserId = "1000000000000001";
    public const string LocalUserName = "Local Player";

    public static bool IsInitialized { get; private set; }

    public static bool IsLoggedIn
    {
      get { return AccessToken.CurrentAccessToken != null; }
    }

    public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null, string authResponse = null)
    {
      IsInitialized = true;
      if (onInitComplete != null)
        onInitComplete();
    }

    public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback = null)
    {
      var result = new Result();
      if (!IsInitialized)
      {
        result.Error = "FB.Init has not been called";
      }
      else
      {
        // This signs in at once as LocalUserId, with every permission asked for and a random
        // token, whereas the Facebook SDK shows its login dialog, where the user may cancel or
        // decline.
        var token = new AccessToken(Guid.NewGuid().ToString("N"), LocalUserId, permissions ?? new string[0]);
        AccessToken.CurrentAccessToken = token;
        result.AccessToken = token;
        result.RawResult = Facebook.MiniJSON.Json.Serialize(new Dictionary<string, object>
        {
          { "access_token", token.TokenString },
          { "user_id", token.UserId },
          { "permissions", string.Join(",", token.Permissions) },
        });
      }
      if (callback != null)
        callback(result);
    }

    public static void LogOut()
    {
      AccessToken.CurrentAccessToken = null;
    }

    /// <summary>Answers the Graph paths about the signed-in user ("me", "me/friends"); others get an error result.</summary>
    public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
    {
      var result = new Result();
      string path = query.Split('?')[0].Trim('/');
      if (!IsLoggedIn)
        result.Error = "No access token";
      else if (method != HttpMethod.GET)
        result.Error = "Only GET is served";
      else if (path == "me")
        result.RawResult = Facebook.MiniJSON.Json.Serialize(new Dictionary<string, object> { { "id", AccessToken.CurrentAccessToken.UserId }, { "name", LocalUserName } });
      else if (path == "me/friends")
        result.RawResult = Facebook.MiniJSON.Json.Serialize(new Dictionary<string, object> { { "data", new List<object>() } });
      else
        result.Error = "Unsupported Graph request: " + path;
      if (callback != null)
        callback(result);
    }
  }
}
