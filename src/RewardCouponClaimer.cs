using Framework;
using HandlerResponses;
using System;
using System.Collections;
using UnityEngine;
using User;

/// <summary>
/// Cliamer of hard currency reward coupon.
/// </summary>
public class RewardCouponClaimer : MonoBehaviour
{	
	private DateTime _lastRequestTime;
	
	/// <summary>
	/// Claims hard currency reward coupon asynchronously.
	/// </summary>
	public void ClaimHcRewardCoupon()
	{
		// Only VIP players with a pending coupon make the claim. The claim is skipped while the
		// app singleton is not ready.
		if (!Singleton<App>.IsValid ||
			App.UserProfile == null ||
			!App.UserProfile.HasVip || 
			App.UserProfile.HcRewardCoupon == null)
		{
			return;
		}
						
		DateTime now = App.UserProfileData.UtcNow;
		// Debounces repeated taps: calls within 2 seconds of the previous request are dropped.
		if (now.Subtract(_lastRequestTime).TotalSeconds <= 2)
		{
			return;
		}
		
		_lastRequestTime = now;
		HcRewardCouponData.Item hcRewardCoupon = App.UserProfile.HcRewardCoupon;				
		StartCoroutine(ClaimReward(hcRewardCoupon));	
	}
	
	/// <summary>
	/// The coroutine of claming.
	/// </summary>
	/// <param name="coupon">Reward coupon</param>
	/// <returns>The operation enumerator</returns>
	private IEnumerator ClaimReward(HcRewardCouponData.Item coupon)
	{	
		Task<HcRewardCouponInfo> data = App.ClaimHcRewardCoupon(coupon.Data.UniqueId);
		yield return data;
		
		// On success, the reward is added locally and the coupon is expired at the current time.
		// On failure nothing changes, and the call can be retried.
		if (!data.IsFaulted)
		{
			App.UserProfile.ApplyCurrencyChange(coupon.Reward);
			coupon.ExpireTime = App.UserProfileData.UtcNow;
		}
	}
}
