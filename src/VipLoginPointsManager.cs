/*
 * Grants VIP login points. After every server sync it re-subscribes to the profile's VIP end date
 * change. Once the player has played more than three battles, it also requests the login points
 * from the server and applies the difference between the new and old totals. A VIP end date change
 * grants a local login bonus when at least a day has passed since the last VIP login.
 */
using Framework;
using HandlerResponses;
using System.Collections;
using UnityEngine;
using User;
using static User.LocalProfile;

public class VipLoginPointsManager : MonoBehaviour
{
	bool _isRequesting;

	bool ShouldAskForLoginPoints
	{
		get
		{
			return Singleton<App>.IsValid && App.UserProfile != null && App.UserProfile.Stats.Battles > 3;
		}
	}

	void Start()
	{
		App.ServerSyncDone += OnServerSync;
	}

	void OnDestroy()
    {
	    if(Singleton<App>.IsValid)
	    {
		    App.ServerSyncDone -= OnServerSync;

		    if (App.UserProfile != null)
		    {
			    App.UserProfile.VipEndingDateChanged -= OnVipEndingDateChanged;
		    }
	    }
    }

	void OnServerSync()
	{
		// Removing before adding keeps exactly one subscription across repeated syncs, even when
		// the profile object is the same.
		App.UserProfile.VipEndingDateChanged -= OnVipEndingDateChanged;
		App.UserProfile.VipEndingDateChanged += OnVipEndingDateChanged;

		if(ShouldAskForLoginPoints)
		{
			StartCoroutine(GetVipLoginPoints());
		}
	}

	void OnVipEndingDateChanged()
	{
		// There could be a case when we have VIP already since login, let's check the last VIP login time before giving away the bonus.
		var dif = App.UserProfileData.UtcNow.Subtract(App.UserProfile.LastVipLoginDate);
		// Days counts only whole days: 23 hours gives 0 and no bonus, while 25 hours gives 1.
		// Updating LastVipLoginDate below stops a second bonus within the same day.
		var shouldGiveVipBonus = dif.Days >= 1;

		if (shouldGiveVipBonus && App.UserProfile.HasVip)
		{
			var vipPointsChange = new VipPointsChange(App.UserProfileData.LoginBonusVip);
			App.UserProfile.ApplyVipPointsChange(vipPointsChange);
			App.UserProfile.LastVipLoginDate = App.UserProfileData.UtcNow;
		}
	}

	IEnumerator GetVipLoginPoints()
	{
		// The flag stops overlapping requests when several syncs arrive while one request is still
		// pending.
		if (!_isRequesting)
		{
			_isRequesting = true;

			var task = App.GetVipLoginPoints();
			yield return task;

			if(!task.IsFaulted && Singleton<App>.IsValid && App.UserProfile != null && task.Result != null)
			{
				// Example: old 100 and new 120 give a change of 20 points.
				var amount = task.Result.newVipPoints - task.Result.oldVipPoints;
				var vipPointsChange = new VipPointsChange(amount);
				App.UserProfile.ApplyVipPointsChange(vipPointsChange);
				App.UserProfile.LastLoginDate = task.Result.lastLoginDate;
				App.UserProfile.LastVipLoginDate = task.Result.lastVipLoginDate;
			}

			_isRequesting = false;
		}
	}
}
