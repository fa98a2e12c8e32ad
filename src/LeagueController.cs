/*
 * Shows the league-reset pop-up after a server sync that reports a new or changed league, and asks
 * the server to resync once the league reset time has passed. Awake subscribes to
 * App.ServerSyncDone and, if a profile already exists, runs the handler at once. The handler
 * starts a coroutine that fetches last week's ranking, fills the pop-up, waits until the missions
 * window closes, clears both league flags and appends the pop-up. Update polls TimeToNextReset,
 * and _resyncying limits it to one resync request per sync.
 */
using System.Collections;
using GameScreen;
using Framework;
using System;
using UnityEngine;



public class LeagueController : MonoBehaviour
{
    [SerializeField] private ScreenManager _screenManager = default;
    [SerializeField] private LeagueResetPopUp _leagueResetPopUp = default;
    [SerializeField] private MissionsWindow _missionsWindow = default;
    private TimeSpan _timeToNextReset;

    /// <summary>
    /// Starts true so Update requests no resync before the first sync handler runs. The handler
    /// sets it false and a resync request sets it true again.
    /// </summary>
    private bool _resyncying = true;

    /// <summary>
    /// Negative once the profile's UtcNow passes NextLeagueReset. For example, 5 seconds past the
    /// reset gives -5 seconds.
    /// </summary>
    public static TimeSpan TimeToNextReset
    {
        get
        {
            TimeSpan left = App.UserProfile.NextLeagueReset - App.UserProfileData.UtcNow;
            return left;
        }
    }

    void Awake()
    {
        App.ServerSyncDone += App_ServerSyncDone;

        if(App.UserProfile != null)
        {
            // Without this call, a profile that exists before Awake would wait for the next
            // ServerSyncDone before its league change is handled.
            App_ServerSyncDone();
        }
    }

    private void App_ServerSyncDone()
    {
        if(App.UserProfile.NewLeagueStarted || App.UserProfile.LeagueChanged)
        {
            App_UserProfile_LeagueChanged();
        }

        _resyncying = false;
    }

    void OnDestroy()
    {

        if(Singleton<App>.IsValid)
        {
            // The handler is removed only while the App singleton is still valid.
            App.ServerSyncDone -= App_ServerSyncDone;
        }
    }

    private void App_UserProfile_LeagueChanged()
    {
        // Stopping first makes a second league change restart the pop-up sequence rather than run
        // two at once.
        StopAllCoroutines();
        StartCoroutine(ShowPopUp());
    }

    IEnumerator ShowPopUp()
    {
        // Asks for the player's entry in the tournament for the week before CurrentLeagueWeek.
        var playerTask = App.GetPlayerInWeeklyTournament(App.UserProfile.CurrentLeagueWeek -1);
        yield return playerTask;

        // If the task faults or returns null, Setup is skipped, but the pop-up is still appended
        // below.
        if(!playerTask.IsFaulted)
        {
            HandlerResponses.RankingWrapper.UserInRank playerPosition = playerTask.Result;
            if(playerPosition != null)
            {
                // int.Parse throws on text that is not a number. That ends the coroutine before
                // the flags are cleared and before the pop-up is appended.
                int pos = int.Parse(playerPosition.position);
                int score = int.Parse(playerPosition.score);
                _leagueResetPopUp.Setup(pos, score);
            }
        }

        yield return new WaitForSeconds(0.5f);

        // Checked once per frame, so the pop-up is appended only after the missions window stops
        // being active.
        while (_missionsWindow.Active)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.5f);

        // The flags are cleared only here. A coroutine stopped earlier leaves them set, so a later
        // sync can run the sequence again.
        App.UserProfile.LeagueChanged = false;
        App.UserProfile.NewLeagueStarted = false;
        _screenManager.AppendWindow(_leagueResetPopUp);
    }

    void Update()
    {
        if(!_resyncying && Singleton<App>.IsValid && App.UserProfile != null)
        {
            // Negative ticks mean the reset time has passed.
            if(TimeToNextReset.Ticks < 0)
            {
                App.ResyncServer();
                _resyncying = true;
            }
        }
    }
}
