/*
 * Decides whether to show a check-in rewards window and when, based on remote config, the player's
 * battle count and a server-time window. On Start it hooks the window's close event and refreshes
 * the open button. It then fetches reward data after the app's server sync: at once if the App
 * singleton is already valid, otherwise when ServerSyncDone fires. Fetched data goes into the
 * window, and UpdateUI then checks IsValid again. Notifications are locked while the window is
 * queued or open, and unlocked when its close transition ends.
 */
using System;
using System.Collections;
using UnityEngine;

public class CheckInRewardsManager : MonoBehaviour
{
    [SerializeField] private GameObject _openButton;
    [SerializeField] private CheckInRewardsWindow _window;
    [SerializeField] private GameScreen.UIScreen _checkInScreen;
    [SerializeField] private GameScreen.ScreenManager _screenManager;
    [SerializeField] private GameScreen.Window _garageHomeBottonBar;
    [SerializeField] private NotificationsController _notifications;

    private class Config
    {
        public bool enabled = true;

        public static readonly Config Default = new Config();
    }
    
    /// <summary>
    /// Read again on every call instead of being cached, so the enabled flag is checked anew each
    /// time.
    /// </summary>
    private static Config GetConfig()
    {
        return BRIBEVEL.Modules.RemoteConfig.Get("CheckInRewards", Config.Default);
    }

    void Start()
    {
        _window.EventOnCloseTransitionFinished += WindowClosed;
        UpdateUI();

        if (Framework.Singleton<App>.IsValid)
        {
            OnServerSyncDone();
        }
        else
        {
            App.ServerSyncDone += OnServerSyncDone;
        }        
    }

    void OnDestroy()
    {
        // Cancels a pending one-second show or an unfinished fetch so neither touches destroyed
        // objects.
        StopAllCoroutines();
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSyncDone;
            if (_garageHomeBottonBar != null)
            {
                _garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
            }
            if (_window != null)
            {
                _window.EventOnCloseTransitionFinished -= WindowClosed;
            }
        }
    }

    
    private void WindowClosed(GameScreen.Window window)
    {
        // Releases the lock taken in OnGarageHomeTransitioned.
        _notifications.Locked = false;
    }


    void OnServerSyncDone()
    {
        if (App.UserProfile != null)
        {
            // Battles must be more than 5, so the fetch starts from the sixth battle onward.
            if (App.UserProfile.Stats.Battles > 5 && GetConfig().enabled)
            {
                StartCoroutine(Get());
            }
        }
    }

    void OnGarageHomeTransitioned(GameScreen.Window window)
    {
        if (_window.CheckInReward != null && GetConfig().enabled)
        {
            // Locked before the delay so no notification opens during the one-second wait or over
            // the window.
            _notifications.Locked = true;
            StartCoroutine(ShowCheckInRewardsScreen());
        }
    }

    IEnumerator ShowCheckInRewardsScreen()
    {
        yield return new WaitForSeconds(1f);
        ShowWindow();
    }
    
    public void ShowWindow() 
    {
        _screenManager.AppendWindow(_window);
    }

    public void OnGarageHomeShown()
    {
        // Removing before adding keeps a single subscription even when this is called on every
        // garage-home show.
        _garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
        _garageHomeBottonBar.EventOnOpenTransitionFinished += OnGarageHomeTransitioned;
    }

    private void UpdateUI()
    {
        // The button needs a valid promo and more than 5 battles, the same threshold
        // OnServerSyncDone uses.
        _openButton.SetActive(IsValid && App.UserProfile.Stats.Battles > 5);
        if (IsValid)
        {
            _window.Setup(_window.Data);
        }
    }

    private bool IsValid
    {
        get
        {
            if (!GetConfig().enabled || _window.Data == null || !_window.Data.enabled)
            {
                return false;
            }

            // Both checks are strict. With startDate at 10:00 on one day and 7 rewards, endTime is
            // 10:00 seven days later, and the promo is valid only strictly between those two
            // instants.
            bool openForBusiness = App.ServerTime - _window.Data.startDate > TimeSpan.Zero;    // We are in time
            DateTime endTime = _window.Data.startDate.AddDays(_window.Data.rewards.Count);
            bool promoHasLasted2Bsmall = endTime - App.ServerTime > TimeSpan.Zero; //Not too long, otherwise you can abuse

            return openForBusiness && promoHasLasted2Bsmall;
        }
    }

    IEnumerator Get()
    {
        var response = App.GetCheckInRewards();
        yield return response;

        // On a fault or a null result the previous Data is kept, but the UI is still refreshed.
        if(!response.IsFaulted && response.Result != null)
        {
            _window.Data = response.Result;
        }
        UpdateUI();
    }
}
