/*
 * Game Center link account with no social platform object and no native login, set to auto-link.
 * Lookup and linking go to the App Game Center calls with the given id and token.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using HandlerResponses;

public class GameCenterLinkAccount : LinkAccountBase<GameCenterLinkAccount>
{
	public override ISocialPlatform Platform
	{
		get
		{
			return null;
		}
	}

	public override bool HasNativeLogin
	{
		get
		{
			return false;
		}
	}

	public override bool AutoLink
	{
		get
		{
			return true;
		}
	}

	protected override Framework.Task<AccountLinkData> GetAccount(string socialId, string acessToken)
	{
		return App.GetUserWithGameCenterId(socialId, acessToken);
	}

	protected override Framework.Task<MetagameHandlerClient.UrResponseCode> LinkAccount(string socialId, string acessToken)
	{
		return App.LinkGameCenterAccount(socialId, acessToken);
	}
}
