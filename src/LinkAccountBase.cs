using System;
using System.Collections;
using Framework;
using HandlerResponses;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Links the player's account to a social platform: log in through the platform, ask the server
/// whether the social id already belongs to an account, then either link it to this account or
/// raise AccountFound so the player can choose to load the other one. Platforms that AutoLink try
/// a silent login at start.
/// </summary>
public abstract class LinkAccountBase<T> : AccountManager<T> where T : LinkAccountBase<T>
{
	public event Action<AccountLinkData> AccountFound;

	public abstract ISocialPlatform Platform { get; }

	public abstract bool HasNativeLogin { get; }

	public abstract bool AutoLink { get; }

	protected abstract Task<AccountLinkData> GetAccount(string socialId, string acessToken);

	protected abstract Task<MetagameHandlerClient.UrResponseCode> LinkAccount(string socialId, string acessToken);

	public static T Create()
	{
		return AccountInstance;
	}

	protected override void Awake()
	{
		base.Awake();
		if (AutoLink && Platform != null)
		{
			Platform.localUser.Authenticate(OnLoggedIn);
		}
	}

	/// <summary>
	/// Started by the player from the options screen.
	/// </summary>
	public void Link()
	{
		if (Platform == null)
		{
			return;
		}
		if (HasNativeLogin)
		{
			Platform.ShowNativeLogin(OnLoggedIn);
		}
		else
		{
			Platform.localUser.Authenticate(OnLoggedIn);
		}
	}

	public void ShowAchievementsUI()
	{
		if (Platform != null && Platform.localUser.authenticated)
		{
			Platform.ShowAchievementsUI();
		}
	}

	public void ReportAchievementProgress(string achievementId, double progress)
	{
		if (Platform != null && Platform.localUser.authenticated)
		{
			Platform.ReportProgress(achievementId, progress, success =>
			{
				if (!success)
				{
					Debug.LogWarning("Achievement " + achievementId + " not reported");
				}
			});
		}
	}

	private void OnLoggedIn(bool success)
	{
		if (success)
		{
			StartCoroutine(LinkTask());
		}
		else
		{
			Debug.Log(typeof(T).Name + ": login failed");
		}
	}

	private IEnumerator LinkTask()
	{
		// The link is made to the player's server account, so it waits for one.
		yield return new WaitUntil(() => Framework.Singleton<App>.IsValid && App.UserProfile != null && App.UserProfile.Id != UniqueId.Empty);

		string token = null;
		Platform.RequestToken(t => token = t);
		yield return new WaitUntil(() => token != null);
		if (token == "canceled")
		{
			yield break;
		}

		string socialId = Platform.localUser.id;
		var account = GetAccount(socialId, token);
		yield return account;
		if (account.IsFaulted)
		{
			Debug.LogWarning(typeof(T).Name + ": account lookup failed: " + account.Exception);
			yield break;
		}

		if (account.Result != null)
		{
			if (account.Result.userId != App.UserProfile.Id && AccountFound != null)
			{
				AccountFound(account.Result);
			}
			yield break;
		}

		var link = LinkAccount(socialId, token);
		yield return link;
		if (link.IsFaulted)
		{
			Debug.LogWarning(typeof(T).Name + ": link failed: " + link.Exception);
		}
		else
		{
			Debug.Log(typeof(T).Name + ": link " + link.Result);
		}
	}
}
