/*
 * Binds the generic link-account UI block to the shared Google Play link account singleton
 * instance.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using GooglePlayGames;
using GooglePlayGames.BasicApi;


public class GooglePlayUIBlock : LinkAccountUIBlock<GooglePlayLinkAccount>
{
	public override LinkAccountBase<GooglePlayLinkAccount> GetLinkPlatform()
	{
		return AccountManager<GooglePlayLinkAccount>.AccountInstance;
	}
}
