/*
 * Drives the holiday event entry point. Event data is fetched after a server sync once the player
 * has played more than five battles. The open button shows only while the data is enabled and the
 * server time falls inside the event window. When the garage home bar finishes opening and a
 * reward is pending, notifications are locked and the event screen is shown after one second;
 * closing the event window unlocks them.
 */
using GameScreen;
using System;
using System.Collections;
using UnityEngine;

public class XmasEventManager : MonoBehaviour
{
	[SerializeField] GameObject _openButton;
	[SerializeField] XmasEventWindow _window;
	[SerializeField] UIScreen _xmasScreen;
	[SerializeField] ScreenManager _screenManager;
	[SerializeField] Window _garageHomeBottonBar;
	[SerializeField] NotificationsController _notifications;

	private void Start()
	{
		_window.EventOnCloseTransitionFinished += WindowClosed;
		UpdateUI();

		// When App is already valid the data is requested at once; otherwise the request waits for
		// the first sync.
		if (Framework.Singleton<App>.IsValid)
		{
			OnServerSyncDone();
		}
		else
		{
			App.ServerSyncDone += OnServerSyncDone;
		}
	}

	private void OnDestroy()
	{
		StopAllCoroutines();
		if (Framework.Singleton<App>.IsValid)
		{
			App.ServerSyncDone -= OnServerSyncDone;

			if (_garageHomeBottonBar != null)
			{
				_garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
			}
			
			if(_window != null)
			{
				_window.EventOnCloseTransitionFinished -= WindowClosed;
			}
		}
	}

	private void WindowClosed(Window window)
	{
		_notifications.Locked = false;
	}

	private void OnServerSyncDone()
	{
		if (App.UserProfile != null && App.UserProfile.Stats.Battles > 5)
		{
			StartCoroutine(Get());
		}
	}

	private void OnGarageHomeTransitioned(Window window)
	{
		if (IsValid && _window.Data.reward != null)
		{
			_notifications.Locked = true;
			StartCoroutine(ShowXmasScreen());
		}
	}

	private IEnumerator ShowXmasScreen()
	{
		yield return new WaitForSeconds(1);

		_screenManager.ShowScreen(_xmasScreen);
	}

	public void OnGarageHomeShown()
	{
		// Removing before adding keeps one handler no matter how many times the garage home is
		// shown.
		_garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
		_garageHomeBottonBar.EventOnOpenTransitionFinished += OnGarageHomeTransitioned;
	}

	private void UpdateUI()
	{
		_openButton.SetActive(IsValid && App.UserProfile.Stats.Battles>5);
		if(IsValid)
		{
			_window.Setup(_window.Data);
		}
	}

	private bool IsValid
	{
		get
		{
			if (_window.Data == null || !_window.Data.enabled)
			{
				return false;
			}

			// The window runs from startDate for one day per reward, and both ends are strict.
			// Example: with 7 rewards, it ends 7 days after startDate and is closed exactly at
			// that instant.
			bool started = (App.ServerTime - _window.Data.startDate) > TimeSpan.Zero;

			DateTime end = _window.Data.startDate.AddDays(_window.Data.rewards.Count);
			bool notEnded = (end - App.ServerTime) > TimeSpan.Zero;

			return started && notEnded;
		}
	}

	private IEnumerator Get()
	{
		var response = App.GetXmasEvent();

		yield return response;

		if (!response.IsFaulted && response.Result != null)
		{
			_window.Data = response.Result;
		}

		// Runs even when the request fails, so the button reflects whatever data the window
		// already had.
		UpdateUI();
	}

	public void CollectBigReward()
	{
		StartCoroutine(CollectBigRewardInternal());
	}

	private IEnumerator CollectBigRewardInternal()
	{
		var response = App.CollectXmasBigReward();

		yield return response;

		// Passes the returned reward and key to the window; on failure, nothing changes.
		if(!response.IsFaulted && response.Result != null)
		{
			_window.CollectedBigReward(response.Result.reward, response.Result.key);
		}
	}
}
