/*
 * Side bar menu window that toggles mail and legion notification badges and switches the
 * leaderboards window's tab. While the window is shown, a coroutine checks once per second whether
 * the Google Play local user is authenticated. If not, it shows the login button; if so, it shows
 * the achievements button instead. Show starts the check and Dismiss stops it using the stored
 * handle, so Dismiss expects Show to have run first.
 */
using System.Collections;

using UnityEngine;

public class SideBarWindow : GameScreen.Window
{
    [SerializeField]
    private LeaderboardsWindow _leaderboardsWindow;

    [SerializeField]
    private GameObject _mailBoxNotificationIcon;
    [SerializeField]
    private GameObject _legionBoxNotificationIcon;

    [SerializeField]
    private GameObject _achievementsButton;
    [SerializeField]
    private GameObject _googleLoginButton;
    [SerializeField]
    private GameObject _gameCenterLoginButton;

    private Coroutine _checkLogin;

    /// <summary>
    /// Sets the buttons' state before the first login check; the Game Center button is only ever
    /// hidden in this class.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        _achievementsButton.SetActive(true);
        _googleLoginButton.SetActive(false);
        _gameCenterLoginButton.SetActive(false);
    }

    public override void Show()
    {
        base.Show();
            _checkLogin = StartCoroutine(CheckLogIn());
    }

    public override void Dismiss()
    {
        base.Dismiss();
        StopCoroutine(_checkLogin);
    }

    private IEnumerator CheckLogIn()
    {
        while (true)
        {
            var authenticated = AccountManager<GooglePlayLinkAccount>.AccountInstance.Platform.localUser.authenticated;
            _googleLoginButton.SetActive(!authenticated);
            _achievementsButton.SetActive(authenticated);
            // WaitForSeconds uses scaled time, so the check interval follows the game's time
            // scale.
            yield return new WaitForSeconds(1);
        }
    }

    public void MailBoxNotificationStatus(bool active)
    {
        this._mailBoxNotificationIcon.SetActive(active);
    }

    public void LegionNotificationStatus(bool active)
    {
        this._legionBoxNotificationIcon.SetActive(active);
    }

    public void ShowLeague()
    {
        _leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.League;
    }

    public void ShowTournament()
    {
        // The tournament view is the Weekly leaderboard tab.
        _leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.Weekly;
    }


    public void ShowBestPlayers()
    {
        _leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.BestPlayers;
    }

    public void ShowBestLegions()
    {
        _leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.BestLegions;
    }

    public void ShowAchievements()
    {
        // Invoke finds the method by name, so renaming ShowAchievementsDelay would stop the
        // achievements UI from opening.
        Invoke("ShowAchievementsDelay", 0.2f);
    }

    private void ShowAchievementsDelay()
    {
        AccountManager<GooglePlayLinkAccount>.AccountInstance.ShowAchievementsUI();
    }


}
