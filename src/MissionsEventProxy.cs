/*
 * Forwards daily-mission updates to the missions window and the garage side bar, but only while
 * the garage home or daily-missions screen is on top. An update sets a pending flag. If a matching
 * screen is on top, the listeners are told at once. Otherwise they are told on a later frame when
 * one becomes top, or when the garage menus load. The flag is cleared after delivery, so each
 * update is passed on once.
 */
using UnityEngine;

public class MissionsEventProxy : MonoBehaviour {
    
    [SerializeField]
    private MissionsWindow _missionsWindow;
    [SerializeField]
    private GarageSideBar _garageSideBar;
    [SerializeField]
    private GameScreen.ScreenManager _screenManager;
    
    [SerializeField]
    private GameScreen.UIScreen _garageHomeScreen;
    [SerializeField]
    private GameScreen.UIScreen _dailyMissionsScreen;

    /// <summary>
    /// Set by OnDailyMissionsUpdate and cleared only by MessageListeners.
    /// </summary>
    private bool _dailyMissionToken = false;

    private void Awake()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.MissionsManager.DailyMissionsUpdated += OnDailyMissionsUpdate;
            App.MenusLoaded += OnMenusLoaded;
        }
    }

    private void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.MissionsManager.DailyMissionsUpdated -= OnDailyMissionsUpdate;
            App.MenusLoaded -= OnMenusLoaded;
        }
    }

    private void Update()
    {
        if (_dailyMissionToken) {
            // Checked every frame while an update is pending.
            if (_screenManager.Top == _garageHomeScreen || _screenManager.Top == _dailyMissionsScreen) {
                MessageListeners();
            }
        }
    }

    private void OnMenusLoaded(App.MenusScreen menu)
    {
        // Delivers a pending update when the garage menus finish loading, whatever screen is on
        // top.
        if (menu == App.MenusScreen.Garage && _dailyMissionToken) {
            MessageListeners();
        }
    }

    private void OnDailyMissionsUpdate()
    {
        _dailyMissionToken = true;
        if (_screenManager.Top == _garageHomeScreen || _screenManager.Top == _dailyMissionsScreen) {
            MessageListeners();
        }
    }

    private void MessageListeners()
    {
        _missionsWindow.OnDailyMissionsUpdated();
        _garageSideBar.OnDailyMissionUpdated();
        // Cleared after both calls, so several updates before delivery collapse into one
        // notification.
        _dailyMissionToken = false;
    }
}
