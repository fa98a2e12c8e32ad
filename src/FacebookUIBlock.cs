/*
 * Points the generic link-account UI block at the shared Facebook link account singleton.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class FacebookUIBlock : LinkAccountUIBlock<FacebookLinkAccount>
{
	public override LinkAccountBase<FacebookLinkAccount> GetLinkPlatform()
	{
		return AccountManager<FacebookLinkAccount>.AccountInstance;
	}
}
