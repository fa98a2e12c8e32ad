/*
 * Keeps the VIP end date current. Subscription events only ever move VipEndingDate later. When the
 * end date falls within an hour either side of now, Update starts Check, which asks the receipt
 * validator every five minutes until the end date leaves that window.
 */
using System;
using System.Collections;
using BRIBEVEL.Modules;
using UnityEngine;

public class SubscriptionManager : MonoBehaviour
{
	bool _pingingReceiptValidator = false;
	double _expectedLapseMinutes = 1 * 60; // one hour

	private void Start()
	{
		Iap.SubscriptionUpdateEvent += IapSubscriptionUpdateEvent;
	}

	private void OnDestroy()
	{
		StopAllCoroutines();
		Iap.SubscriptionUpdateEvent -= IapSubscriptionUpdateEvent;
	}

	private void IapSubscriptionUpdateEvent(Iap.SubscriptionEvent ev)
	{
		if (ev.IsActive)
		{
			DateTime vipEndingDate = ev.Expiration;
			if (App.UserProfile != null && vipEndingDate > App.UserProfile.VipEndingDate)
			{
				App.UserProfile.VipEndingDate = vipEndingDate;
			}
			// Only an active VIP payer who is not already paying and has not done
			// ViewPurchaseRewardDone is turned into a paying user.
			if (App.UserProfile != null && !App.UserProfile.Paying && !App.UserProfile.ViewPurchaseRewardDone && App.UserProfile.IsPayerVIP)
			{
				App.UserProfile.BecamePayingUser();
			}
		}
	}

	private void Update()
	{
		if (!_pingingReceiptValidator && IsPotentialLapse())
		{
			// The flag keeps at most one Check coroutine running at a time.
			_pingingReceiptValidator = true;
			StartCoroutine(Check());
		}
	}

	private bool IsPotentialLapse()
	{
		var timeLeft = VipTimeLeft();
		return -_expectedLapseMinutes < timeLeft && timeLeft < _expectedLapseMinutes;
	}

	private double VipTimeLeft()
	{
		// With no profile the time left is infinite, so no lapse check starts.
		return App.UserProfile != null ? App.UserProfile.VipEndingDate.Subtract(App.UserProfileData.UtcNow).TotalMinutes : double.MaxValue;
	}

	IEnumerator Check()
	{
		while (_pingingReceiptValidator)
		{
			// Ping the receipt validator
			BRIBEVEL.Modules.Iap.UpdateSubscription();
			yield return new WaitForSeconds(300);
			// Check if still pinging time.
			if (!IsPotentialLapse())
			{
				_pingingReceiptValidator = false;
				yield return null;
			}
		}
	}
}
