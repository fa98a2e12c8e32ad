/*
 * Facebook link account that supplies a Facebook social platform and reports native login without
 * auto-linking. It forwards account lookup and linking to the App server calls, passing the social
 * id and access token straight through.
 */
using Framework;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using HandlerResponses;


public class FacebookLinkAccount : LinkAccountBase<FacebookLinkAccount>
{
	private ISocialPlatform platform = new FacebookPlatform();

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
			return false;
		}
	}

	protected override Task<AccountLinkData> GetAccount(string socialId, string acessToken)
	{
		return App.GetUserWithFacebookId(socialId, acessToken);
	}

	protected override Task<MetagameHandlerClient.UrResponseCode> LinkAccount(string socialId, string acessToken)
	{
		return App.LinkFacebookAccount(socialId, acessToken);
	}
}
