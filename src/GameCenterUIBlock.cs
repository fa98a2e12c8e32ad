/*
 * Binds the generic link-account UI block to the shared Game Center link account singleton.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class GameCenterUIBlock : LinkAccountUIBlock<GameCenterLinkAccount>
{
	public override LinkAccountBase<GameCenterLinkAccount> GetLinkPlatform()
	{
		return AccountManager<GameCenterLinkAccount>.AccountInstance;
	}
}
