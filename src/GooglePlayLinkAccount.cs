/*
 * Google Play link account. In Awake it configures and activates Play Games, requesting email and
 * an ID token, then stores the platform. Server lookup and linking send the signed-in user's
 * email, not the social id argument, together with the access token.
 */
using Framework;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames.BasicApi;
using GooglePlayGames;
using HandlerResponses;

public class GooglePlayLinkAccount : LinkAccountBase<GooglePlayLinkAccount>
{
	private ISocialPlatform platform;

	public override ISocialPlatform Platform
	{
		get
		{
			return platform;
		}
	}

	public override bool HasNativeLogin
	{
		get
		{
			return true;
		}
	}

	public override bool AutoLink
	{
		get
		{
			return true;
		}
	}

	protected override void Awake()
	{
		PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder()
			.RequestEmail()
			.RequestIdToken()
			.Build();

		PlayGamesPlatform.InitializeInstance(config);

		platform = PlayGamesPlatform.Instance;
		PlayGamesPlatform.Activate();

		// Runs only after platform is assigned, so Platform is already set when base setup runs.
		base.Awake();
	}

	private string GetEmail()
	{
		// Returns an empty string until the local user has authenticated; the cast relies on
		// platform being the Play Games instance.
		if (platform.localUser.authenticated)
		{
			return ((PlayGamesLocalUser)platform.localUser).Email;
		}
		else
		{
			return string.Empty;
		}
	}
	protected override Task<AccountLinkData> GetAccount(string socialId, string acessToken)
	{
		Debug.Log(string.Format("GetAccount: {0}, {1}", socialId, GetEmail()));
		return App.GetUserWithGooglePlayId(GetEmail(), acessToken);
	}

	protected override Task<MetagameHandlerClient.UrResponseCode> LinkAccount(string socialId, string acessToken)
	{
		return App.LinkGooglePlayAccount(GetEmail(), acessToken);
	}

	public static string LinkInfo = "Select email address to send to this game or hit cancel to not share.";
}
