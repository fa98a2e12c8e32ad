// Stand-in for Google Play Games for Unity (GooglePlayGames, GooglePlayGames.BasicApi): a local sign-in with a fixed test account; achievements kept in memory, no leaderboards.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames.BasicApi;

namespace GooglePlayGames.BasicApi
{
  public struct PlayGamesClientConfiguration
  {
    public bool IsRequestingEmail { get; private set; }
    public bool IsRequestingIdToken { get; private set; }

    public class Builder
    {
      private bool _requestEmail;
      private bool _requestIdToken;

      public Builder RequestEmail()
      {
        _requestEmail = true;
        return this;
      }

      public Builder RequestIdToken()
      {
        _requestIdToken = true;
        return this;
      }

      public PlayGamesClientConfiguration Build()
      {
        return new PlayGamesClientConfiguration { IsRequestingEmail = _requestEmail, IsRequestingIdToken = _requestIdToken };
      }
    }
  }
}

namespace GooglePlayGames
{
  public class PlayGamesUserProfile : IUserProfile
  {
    internal PlayGamesUserProfile(string id, string userName)
    {
      this.id = id;
      this.userName = userName;
    }

    public string userName { get; internal set; }
    public string id { get; internal set; }
    public bool isFriend { get { return false; } }
    public UserState state { get { return UserState.Online; } }
    public Texture2D image { get { return null; } }
  }

  public class PlayGamesLocalUser : PlayGamesUserProfile, ILocalUser
  {
    private readonly PlayGamesPlatform _platform;
    private string _idToken;

    internal PlayGamesLocalUser(PlayGamesPlatform platform) : base(string.Empty, string.Empty)
    {
      _platform = platform;
    }

    public bool authenticated { get; private set; }
    public bool underage { get { return false; } }
    public IUserProfile[] friends { get { return new IUserProfile[0]; } }

    /// <summary>The account's email, when the configuration asked for it and the user is signed in.</summary>
    public string Email { get; private set; }

    public string GetIdToken()
    {
      return _idToken;
    }

    public void Authenticate(Action<bool> callback)
    {
      _platform.Authenticate(callback, false);
    }

    public void Authenticate(Action<bool, string> callback)
    {
      _platform.Authenticate(this, callback);
    }

    public void LoadFriends(Action<bool> callback)
    {
      _platform.LoadFriends(this, callback);
    }

    internal void SignIn(PlayGamesClientConfiguration configuration)
    {
      id = PlayGamesPlatform.LocalPlayerId;
      userName = PlayGamesPlatform.LocalPlayerName;
      Email = configuration.IsRequestingEmail ? PlayGamesPlatform.LocalPlayerEmail : null;
      _idToken = configuration.IsRequestingIdToken ? Guid.NewGuid().ToString("N") : null;
      authenticated = true;
    }

    internal void SignOut()
    {
      id = string.Empty;
      userName = string.Empty;
      Email = null;
      _idToken = null;
      authenticated = false;
    }
  }

  public class PlayGamesPlatform : ISocialPlatform
  {
    /// <summary>The test account every stand-in sign-in uses.</summary>
    public const string LocalPlayerId = "g00000000000000000001";
    public const string LocalPlayerName = "Local Player";
    public const string LocalPlayerEmail = "local.player@localhost";

    private static PlayGamesPlatform _instance;
    private static PlayGamesClientConfiguration _configuration;

    private readonly PlayGamesLocalUser _localUser;
    private readonly Dictionary<string, PlayGamesAchievement> _achievements = new Dictionary<string, PlayGamesAchievement>();

    private PlayGamesPlatform()
    {
      _localUser = new PlayGamesLocalUser(this);
    }

    public static PlayGamesPlatform Instance
    {
      get { return _instance ?? (_instance = new PlayGamesPlatform()); }
    }

    public static void InitializeInstance(PlayGamesClientConfiguration configuration)
    {
      _configuration = configuration;
    }

    public static PlayGamesPlatform Activate()
    {
      // This only returns the instance, whereas the plugin's Activate also sets Social.Active to
      // it.
      return Instance;
    }

    public ILocalUser localUser { get { return _localUser; } }

    /// <summary>
    /// The silent flag is ignored and sign-in always succeeds at once as LocalPlayerId, whereas the
    /// plugin goes through the Play Games sign-in, which can show UI and can fail.
    /// </summary>
    public void Authenticate(Action<bool> callback, bool silent)
    {
      _localUser.SignIn(_configuration);
      if (callback != null)
        callback(true);
    }

    public void Authenticate(ILocalUser user, Action<bool> callback)
    {
      Authenticate(callback, false);
    }

    public void Authenticate(ILocalUser user, Action<bool, string> callback)
    {
      _localUser.SignIn(_configuration);
      if (callback != null)
        callback(true, null);
    }

    public void SignOut()
    {
      _localUser.SignOut();
    }

    public void LoadFriends(ILocalUser user, Action<bool> callback)
    {
      if (callback != null)
        callback(_localUser.authenticated);
    }

    public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
    {
      // Only the signed-in local player can be found and any other id yields no profile, whereas
      // the plugin loads profiles from the service.
      bool known = _localUser.authenticated && Array.IndexOf(userIDs, _localUser.id) >= 0;
      callback(known ? new IUserProfile[] { _localUser } : new IUserProfile[0]);
    }

    /// <summary>The signed-in player's progress is kept (it never goes down); signed out, the report fails.</summary>
    public void ReportProgress(string achievementID, double progress, Action<bool> callback)
    {
      if (!_localUser.authenticated)
      {
        callback(false);
        return;
      }
      PlayGamesAchievement achievement;
      if (!_achievements.TryGetValue(achievementID, out achievement))
      {
        _achievements[achievementID] = achievement = new PlayGamesAchievement { id = achievementID };
      }
      achievement.percentCompleted = Math.Max(achievement.percentCompleted, Math.Min(progress, 100.0));
      achievement.lastReportedDate = DateTime.UtcNow;
      callback(true);
    }

    // No leaderboards behind the stand-in: reports fail and loads come back empty.
    public void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback) { callback(new IAchievementDescription[0]); }
    public void LoadAchievements(Action<IAchievement[]> callback) { callback(_localUser.authenticated ? _achievements.Values.ToArray<IAchievement>() : new IAchievement[0]); }
    /// <summary>
    /// This throws, where the plugin returns a new achievement object.
    /// </summary>
    public IAchievement CreateAchievement() { throw new NotSupportedException("No achievements in the stand-in"); }
    public void ReportScore(long score, string board, Action<bool> callback) { callback(false); }
    public void LoadScores(string leaderboardID, Action<IScore[]> callback) { callback(new IScore[0]); }
    /// <summary>
    /// This throws, where the plugin returns a new leaderboard object.
    /// </summary>
    public ILeaderboard CreateLeaderboard() { throw new NotSupportedException("No leaderboards in the stand-in"); }
    /// <summary>
    /// Nothing is shown, whereas the plugin opens the Play Games achievements screen.
    /// </summary>
    public void ShowAchievementsUI() { }
    public void ShowLeaderboardUI() { }
    public void LoadScores(ILeaderboard board, Action<bool> callback) { callback(false); }
    public bool GetLoading(ILeaderboard board) { return false; }
  }

  public class PlayGamesAchievement : IAchievement
  {
    public string id { get; set; }
    public double percentCompleted { get; set; }
    public bool completed { get { return percentCompleted >= 100.0; } }
    public bool hidden { get { return false; } }
    public DateTime lastReportedDate { get; internal set; }

    public void ReportProgress(Action<bool> callback) { PlayGamesPlatform.Instance.ReportProgress(id, percentCompleted, callback); }
  }
}
