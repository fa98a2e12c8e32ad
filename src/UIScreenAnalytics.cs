/*
 * Measures how long each UI screen stays visible. Show events from the scene's ScreenManager
 * record a UTC start time per screen. Hide events compute the elapsed seconds, report them to
 * Analytics and drop the entry. On disable it unsubscribes and reports the first non-appended
 * screen as if it had been hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UIScreenAnalytics : MonoBehaviour
{
    GameScreen.ScreenManager _manager;
    Dictionary<GameScreen.UIScreen, DateTime> _screenTimes;


    void Awake()
    {
        _screenTimes = new Dictionary<GameScreen.UIScreen, DateTime>();
        _manager = FindObjectOfType<GameScreen.ScreenManager>();
        _manager.ShowScreenEvent.AddListener(OnShowScreen);
        _manager.HideScreenEvent.AddListener(OnHideScreen);
    }

    void OnDisable()
    {
        if (_manager)
        {
            _manager.ShowScreenEvent.RemoveListener(OnShowScreen);
            _manager.HideScreenEvent.RemoveListener(OnHideScreen);

            // manually close the last screen
            if (_manager.Screens != null)
            {
                // The first non-null, non-appended screen is treated as the one still open; its
                // time is reported now because no hide event arrives after unsubscribing.
                GameScreen.UIScreen screen = _manager.Screens.FirstOrDefault(s => s != null && s && !s.IsAppended);
                if (screen != null)
                    OnHideScreen(screen);
            }
        }
    }

    void OnShowScreen(GameScreen.UIScreen screen)
    {
        // A screen already being timed keeps its first start time, so repeated show events do not
        // reset it.
        if (screen && !_screenTimes.ContainsKey(screen))
            _screenTimes.Add(screen, DateTime.UtcNow);
    }

    void OnHideScreen(GameScreen.UIScreen screen)
    {
        DateTime time;
        if (screen && _screenTimes.TryGetValue(screen, out time))
        {
            var timeSpan = DateTime.UtcNow - time;
            RegisterEvent(screen, timeSpan.TotalSeconds);
            _screenTimes.Remove(screen);
        }
    }

    void RegisterEvent(GameScreen.UIScreen screen, double timeSeconds)
    {
        Analytics.ScreenOpenTime(screen, timeSeconds);
    }
}
