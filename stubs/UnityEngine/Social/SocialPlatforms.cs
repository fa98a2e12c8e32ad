// Stand-in for Unity's UnityEngine.SocialPlatforms interfaces, in the shape the game's platforms implement.
using System;

namespace UnityEngine.SocialPlatforms
{
  public enum UserState
  {
    Online,
    OnlineAndAway,
    OnlineAndBusy,
    Offline,
    Playing
  }

  public enum UserScope
  {
    Global,
    FriendsOnly
  }

  public enum TimeScope
  {
    Today,
    Week,
    AllTime
  }

  public struct Range
  {
    public int from;
    public int count;

    public Range(int fromValue, int valueCount)
    {
      from = fromValue;
      count = valueCount;
    }
  }

  public interface IUserProfile
  {
    string userName { get; }
    string id { get; }
    bool isFriend { get; }
    UserState state { get; }
    Texture2D image { get; }
  }

  public interface ILocalUser : IUserProfile
  {
    void Authenticate(Action<bool> callback);
    void Authenticate(Action<bool, string> callback);
    void LoadFriends(Action<bool> callback);
    IUserProfile[] friends { get; }
    bool authenticated { get; }
    bool underage { get; }
  }

  public interface IScore
  {
    void ReportScore(Action<bool> callback);
    string leaderboardID { get; set; }
    long value { get; set; }
    DateTime date { get; }
    string formattedValue { get; }
    string userID { get; }
    int rank { get; }
  }

  public interface ILeaderboard
  {
    void SetUserFilter(string[] userIDs);
    void LoadScores(Action<bool> callback);
    bool loading { get; }
    string id { get; set; }
    UserScope userScope { get; set; }
    Range range { get; set; }
    TimeScope timeScope { get; set; }
    IScore localUserScore { get; }
    uint maxRange { get; }
    IScore[] scores { get; }
    string title { get; }
  }

  public interface IAchievement
  {
    void ReportProgress(Action<bool> callback);
    string id { get; set; }
    double percentCompleted { get; set; }
    bool completed { get; }
    bool hidden { get; }
    DateTime lastReportedDate { get; }
  }

  public interface IAchievementDescription
  {
    string id { get; set; }
    string title { get; }
    Texture2D image { get; }
    string achievedDescription { get; }
    string unachievedDescription { get; }
    bool hidden { get; }
    int points { get; }
  }

  public interface ISocialPlatform
  {
    ILocalUser localUser { get; }
    void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback);
    void ReportProgress(string achievementID, double progress, Action<bool> callback);
    void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback);
    void LoadAchievements(Action<IAchievement[]> callback);
    IAchievement CreateAchievement();
    void ReportScore(long score, string board, Action<bool> callback);
    void LoadScores(string leaderboardID, Action<IScore[]> callback);
    ILeaderboard CreateLeaderboard();
    void ShowAchievementsUI();
    void ShowLeaderboardUI();
    void Authenticate(ILocalUser user, Action<bool> callback);
    void Authenticate(ILocalUser user, Action<bool, string> callback);
    void LoadFriends(ILocalUser user, Action<bool> callback);
    void LoadScores(ILeaderboard board, Action<bool> callback);
    bool GetLoading(ILeaderboard board);
  }
}
