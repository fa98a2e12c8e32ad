using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using Facebook.Unity;
#if FACEBOOK_OLD
using Facebook.MiniJSON;
#endif
using UnityEngine.SocialPlatforms;
using Range = UnityEngine.SocialPlatforms.Range;

public static class SocialExtension
{
    public static void Deauthenticate(this ISocialPlatform platform)
    {
        var googlePlatform = platform as GooglePlayGames.PlayGamesPlatform;
        if (googlePlatform != null)
        {
            googlePlatform.SignOut();
        }
        else
        {
            var fbPlatform = platform as FacebookPlatform;
            if (fbPlatform != null)
            {
                fbPlatform.LogOut();
            }
        }
    }
    
    public static void ShowNativeLogin(this ISocialPlatform platform, Action<bool> loginResult)
    {
        var googlePlatform = platform as GooglePlayGames.PlayGamesPlatform;
        if (googlePlatform != null)
        {
            googlePlatform.SignOut();
            googlePlatform.Authenticate(loginResult, false);
        }
        else
        {
            var fbPlatform = platform as FacebookPlatform;
            if (fbPlatform != null)
            {
                fbPlatform.LogIn(loginResult);
            }
        }
    }
    
    public static void RequestToken(this ISocialPlatform platform, Action<string> tokenResult)
    {
        if (!platform.localUser.authenticated)
        {
            Debug.Log("not authenticated");
        }

        if (platform is FacebookPlatform)
        {
            if (AccessToken.CurrentAccessToken != null)
            {
                tokenResult(AccessToken.CurrentAccessToken.TokenString);
            }
            else
            {
                tokenResult(string.Empty);
            }
        }
        else if (platform is GooglePlayGames.PlayGamesPlatform)
        {
            // Request email and id token
            string clientIdToken = ((GooglePlayGames.PlayGamesLocalUser) platform.localUser).GetIdToken();

            // Get email that was used to authenticate.
            Debug.Log("request email");
            string email = ((GooglePlayGames.PlayGamesLocalUser) platform.localUser).Email;
            Debug.Log("email "+email);

            if (string.IsNullOrEmpty(email))
            {
                tokenResult("canceled");
            }
            else
            {
                tokenResult(clientIdToken != null ? clientIdToken : string.Empty);
            }
        }
    }
}

public class FacebookPlatform : ISocialPlatform
{
    public class FBScore : IScore
    {
		private FacebookPlatform _platform;

        private string _userId;

        private int _rank;

        private long _value;

		private string _leaderBoardId;

        public string leaderboardID { get { return _leaderBoardId; } set { _leaderBoardId = value; } }
        public long value { get { return _value; } set { _value = value; } }

        public DateTime date { get { throw new NotSupportedException(); } }
        public string formattedValue { get { throw new NotImplementedException(); } }
        public string userID { get { return _userId; } }
        public int rank { get { return _rank; } }

		public FBScore(FacebookPlatform platform)
		{
			_platform = platform;
		}

		public FBScore(FacebookPlatform platform, string userId, int rank, long value)
		{
			_platform = platform;
			_userId = userId;
			_rank = rank;
			_value = value;
		}

		public void SetRank(int rank)
		{
			_rank = rank;
		}

		public void ReportScore(Action<bool> callback)
		{
			_platform.ReportScore(value, _leaderBoardId, callback);
		}
    }

	public class FBLeaderBoard : ILeaderboard
	{
		private FacebookPlatform _platform;

		private string _id;

        private string[] _filterUserIds;

		private bool _loading;

        private Range _range;

		private FBScore[] _scores;

		private FBScore _localUserScore;

		public FBLeaderBoard(FacebookPlatform platform)
		{
			_platform = platform;
		}

		public void SetScores(FBScore[] scores, FBScore localUserScore)
		{
			_scores = scores;
			_localUserScore = localUserScore;
		}

		public void SetLoading(bool loading)
		{
			_loading = loading;
		}

        public string[] GetFilterUserIds()
        {
            return _filterUserIds;
        }

		public void SetUserFilter(string[] userIDs)
		{
			_filterUserIds = userIDs;
		}

		public void LoadScores(Action<bool> callback)
		{
			_platform.LoadScores(this, callback);
		}

        public bool loading { get { return _loading; } }

        public string id { get { return _id; } set { _id = value; } }
        public UserScope userScope { get { return UserScope.FriendsOnly; } set { if (value != UserScope.FriendsOnly) throw new NotSupportedException(); } }
        public Range range { get { return _range; } set { _range = value; } }
        public TimeScope timeScope { get { return TimeScope.AllTime; } set { throw new NotSupportedException(); } }
        public IScore localUserScore { get { return _localUserScore; } }
        public uint maxRange { get { return _scores != null ? (uint)_scores.Length : 0u; } }
        public IScore[] scores { get { return _scores; } }
        public string title { get { throw new NotSupportedException(); } }
	}

    public class FBUserProfile : IUserProfile
    {
        private string _userName;

        private string _id;
        
        private Texture2D _image;

		private bool _isFriend;

		public FBUserProfile() {}

		public FBUserProfile(string id, string userName, bool isFriend)
		{
			_id = id;
			_userName = userName;
			_isFriend = isFriend;
		}

        public void SetId(string id)
        {
            _id = id;
        }

        public void SetUserName(string userName)
        {
            _userName = userName;
        }

        public void SetImage(Texture2D image)
        {
            _image = image;
        }

		public void SetIsFriend(bool isFriend)
		{
			_isFriend = isFriend;
		}

        public string userName { get { return _userName; } }
        public string id { get { return _id; } }
        public bool isFriend { get { return _isFriend; } }
        public UserState state { get { throw new NotImplementedException(); } }
        public Texture2D image { get { return _image; } }
    }

	public class FBLocalUser : FBUserProfile, ILocalUser
	{
		private FacebookPlatform _platform;

		private FBUserProfile[] _friends;

		public FBLocalUser(FacebookPlatform platform)
		{
			_platform = platform;
		}

		public void SetFriends(FBUserProfile[] friends)
		{
			_friends = friends;
		}

        public void Authenticate(Action<bool> callback)
        {
			_platform.Authenticate(this, callback);
        }
		
        public void Authenticate(Action<bool, string> callback)
        {
            _platform.Authenticate(this, callback);
        }

        public void LoadFriends(Action<bool> callback)
        {
            _platform.LoadFriends(this, callback);
        }

        public IUserProfile[] friends { get { return _friends; } }
        public bool authenticated { get { return _platform.Authenticated(); } }
        public bool underage { get { throw new NotSupportedException(); } }
	}

    private FBLocalUser _localUser;

    private Action<bool> _callback;
    
    private Action<bool, string> _callbackErr;
    
    private IEnumerable<String> _permissions;

    private bool _downloadPicture;
    private bool _profilePictureDownloaded;

    private bool _logInAfterInit;

    public FacebookPlatform()
    {
        _permissions = new List<string> {
            "public_profile"
        };
        _profilePictureDownloaded = false;
        _localUser = new FBLocalUser(this);
    }
    
    void OnLogin(IResult result)
    {
        if (result == null || !string.IsNullOrEmpty(result.Error))
        {
            Callback(false, "OnLogin error");
            return;
        }
        else if (result.Cancelled || string.IsNullOrEmpty(result.RawResult))
        {
            Callback(false, "OnLogin Cancelled");
            return;
        }
        else
        {
            Debug.Log("OnLogin success ");
        }
        LoadUserInfo();
    }

    void OnInitComplete()
    {
        if (FB.IsLoggedIn)
        {
            LoadUserInfo();
        }
        else if (_logInAfterInit)
        {
            LogIn();
        }
        else
        {
            Callback(false, "Init error");
        }
    }

    void OnHideUnity(bool isGameShown)
    {
    }

    void Callback(bool success, string error)
    {
        if (_callback != null)
        {
            _callback(success);
        }
        if (_callbackErr != null)
        {
            Debug.Log("FacebookPlatformError: " + error);
            _callbackErr(success, error);
        }
    }

    void LoadUserInfo()
    {
        Debug.Log("login complete " + FB.IsLoggedIn);
        if (FB.IsLoggedIn && AccessToken.CurrentAccessToken != null)
        {
            FB.API("me?fields=id,name",
            HttpMethod.GET,
            result =>
            {       
                if (!String.IsNullOrEmpty(result.Error))
                {
                    Callback(false, "Failed to get profile");
                    return;
                }
                var resultData = Facebook.MiniJSON.Json.Deserialize(result.RawResult) as Dictionary<string, object>;
                if (resultData.ContainsKey("error"))
                {
                    Callback(false, "Error getting profile");
                    return;
                }
                _localUser.SetId(AccessToken.CurrentAccessToken.UserId);
                _localUser.SetUserName(resultData["name"].ToString());
                if (_downloadPicture)
                {
                    DownloadProfilePicture(_localUser, success =>
                    {
                        _profilePictureDownloaded = true;
                        Callback(true, null);
                    });
                }
                else
                {
                    Callback(true, null);
                }
            });
        
        }
        else
        {
            Callback(false, "No token");
        }
    }

    public bool Authenticated()
    {
        return FB.IsLoggedIn && AccessToken.CurrentAccessToken != null && (!_downloadPicture || (_downloadPicture && _profilePictureDownloaded));
    }

	private void DownloadProfilePicture(FBUserProfile profile, Action<bool> callback)
	{
		var url = string.Format("http://graph.facebook.com/{0}/picture?type=square", profile.id);

        FacebookBehaviourHelper.Download(url, www =>
        {
		    if (www.error == null && www.texture != null)
		    {
			    profile.SetImage(www.texture);
                callback(true);
		    }
		    else
		    {
			    profile.SetImage(new Texture2D(32, 32, TextureFormat.ARGB32, false));
                callback(false);
		    }
        });
	}

    public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
    {
        var numericIds = userIDs.Where(userId => !string.IsNullOrEmpty(userId) && userId.All(char.IsDigit)).ToArray();
        var querry = "method/fql?q=SELECT uid, name FROM user WHERE uid IN (" + string.Join(",", numericIds) + ")";
        querry = querry.Replace(' ', '+');

        FB.API(querry, HttpMethod.GET, result =>
        {
            if (!String.IsNullOrEmpty(result.Error))
            {
                callback(null);
                return;
            }
            var resultData = Facebook.MiniJSON.Json.Deserialize(result.RawResult) as Dictionary<string, object>;
            if (resultData.ContainsKey("error"))
            {
                callback(null);
                return;
            }

			var profiles = resultData["data"] as IList;
            var users = new List<FBUserProfile>(profiles.Count);

            int imagesToDownload = profiles.Count;
            foreach (IDictionary profile in profiles)
            {
                var userId = profile["uid"].ToString();
                var userName = profile["name"].ToString();

				var p = new FBUserProfile(userId, userName, userId != _localUser.id);
				DownloadProfilePicture(p, downloadResult =>
				{
					imagesToDownload--;
					if (imagesToDownload <= 0) {
						callback(users.ToArray());
					}
				});
                users.Add(p);
			}
            if (users.Count == 0)
            {
                callback(users.ToArray());
            }
        });
    }

    public void ReportProgress(string achievementID, double progress, Action<bool> callback)
    {
        throw new NotImplementedException();
    }

    public void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback)
    {
        throw new NotImplementedException();
    }

    public void LoadAchievements(Action<IAchievement[]> callback)
    {
        throw new NotImplementedException();
    }

    public IAchievement CreateAchievement()
    {
        throw new NotImplementedException();
    }

    public void ReportScore(long score, string board, Action<bool> callback)
    {
        throw new NotImplementedException();
    }
    
    public void LoadScores(string leaderboardID, Action<IScore[]> callback)
    {
        throw new NotImplementedException();
    }

    public ILeaderboard CreateLeaderboard()
    {
		return new FBLeaderBoard(this);
    }

    public void ShowAchievementsUI()
    {
        throw new NotImplementedException();
    }

    public void ShowLeaderboardUI()
    {
        throw new NotImplementedException();
    }
    
    public void Authenticate(ILocalUser user, Action<bool> callback)
    {
        _callback = callback;
    
        if (!FB.IsInitialized)
        {
            Init(false);
        }
        else
        {
            if (FB.IsLoggedIn)
            {
                Debug.Log("already logged in");
                LoadUserInfo();
            }
            else
            {
                Callback(false, "Failed to authenticate");
            }
        }
    }
    
    public void Authenticate(ILocalUser user, Action<bool, string> callback)
    {
        _callbackErr = callback;
        if (!FB.IsInitialized)
        {
            Init(false);
        }
        else
        {
            if (FB.IsLoggedIn)
            {
                Debug.Log("already logged in");
                LoadUserInfo();
            }
            else
            {
                Callback(false, "Can't login");
            }
        }
    }
    
    private void LogIn()
    {
        Debug.Log("login");
        FB.LogInWithReadPermissions(_permissions, OnLogin);
    }
    
    public void LogIn(Action<bool> callback)
    {
        _callback = callback;
        
        if (!FB.IsInitialized)
        {
            Init(true);
        }
        else
        {
            LogIn();
        }
    }
    
    public void LogIn(Action<bool, string> callback)
    {
        _callbackErr = callback;
        
        if (!FB.IsInitialized)
        {
            Init(true);
        }
        else
        {
            LogIn();
        }
    }
    
    public void LogOut()
    {
        Debug.Log("logout");
        FB.LogOut();
    }

    private void Init(bool login)
    {
        _logInAfterInit = login;

        Debug.Log("initializing");
        FB.Init(OnInitComplete, OnHideUnity);
    }
    
    public void LoadFriends(ILocalUser user, Action<bool> callback)
    {
        FB.API("me/friends", HttpMethod.GET, result =>
        {
            if (!String.IsNullOrEmpty(result.Error))
            {
                callback(false);
                return;
            }
            var resultData = Facebook.MiniJSON.Json.Deserialize(result.RawResult) as Dictionary<string, object>;
            if (resultData.ContainsKey("error"))
            {
                callback(false);
                return;
            }
            var profiles = resultData["data"] as IList;
            var friends = new List<FBUserProfile>(profiles.Count);
            int imagesToDownload = profiles.Count;
			foreach (IDictionary profile in profiles)
            {
                var userId = profile["id"].ToString();
                var userName = profile["name"].ToString();
				
				var p = new FBUserProfile(userId, userName, userId != _localUser.id);
                if (_downloadPicture)
                {
                    DownloadProfilePicture(p, downloadResult =>
                    {
                        imagesToDownload--;
                        if (imagesToDownload <= 0)
                        {
                            callback(true);
                        }
                    });
                }
				friends.Add(p);
			}
            _localUser.SetFriends(friends.ToArray());
            if (!_downloadPicture || friends.Count == 0)
            {
                callback(true);
            }
        });
    }

    public void LoadScores(ILeaderboard board, Action<bool> callback)
    {
        throw new NotImplementedException();
    }

    public bool GetLoading(ILeaderboard board)
    {
        return board.loading;
    }
	
	public ILocalUser localUser
	{
		get
		{
			return _localUser;
		}
	}
}
