/*
 * Fills the premium benefits text with two percentages taken from the user's multipliers, so a
 * multiplier of 1.5 becomes 50; without App or profile data it shows 100 and 25.
 */
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
public class PremiumRewardsFill : MonoBehaviour 
{
	[SerializeField]
	private LocalizedText _premiumBenefits;
	
	void OnEnable () 
	{
		int rewardPercentage = 100;
		int xpSpeedUpPercentage = 25;
		if (Framework.Singleton<App>.IsValid && App.UserProfileData != null)
		{			
			rewardPercentage = (int)Mathf.RoundToInt((App.UserProfileData.BattleRewardMultiplier-1f) * 100f);
                xpSpeedUpPercentage = (int)Mathf.RoundToInt((App.UserProfileData.UpgradeSpeedMultiplier-1f) * 100f);
		}
		_premiumBenefits.SetParameters(new string[]{
			rewardPercentage.ToString(),
			xpSpeedUpPercentage.ToString()
		});
	}	
}
