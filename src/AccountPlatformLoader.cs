/*
 * On Awake, creates the Facebook and Google Play link-account objects, giving Google Play its
 * localized link-info text before it is created.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using BRIBEVEL.Modules;

public class AccountPlatformLoader : MonoBehaviour
{
	[SerializeField]
	private LocalizationKey _linkInfo;

	private void Awake()
	{
		FacebookLinkAccount.Create();
		
		GooglePlayLinkAccount.LinkInfo = _linkInfo.GetLocalized();
		GooglePlayLinkAccount.Create();
	}
}
