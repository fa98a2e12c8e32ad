/*
 * Decides after a battle whether to ask the player to rate the app, and keeps the answer in
 * PlayerPrefs. AskForRating checks the network, the remote "AppRater" config (Config.Default when
 * the key is absent) and ShouldAskForRating. If all pass, the singleton instance runs the
 * RatingProcess coroutine. That coroutine shows ScreenManager.RatingPopup, waits until it closes,
 * opens the store page if the player accepted, and records 1 for accepted or -1 for declined.
 * OpenAppPage and GameUpdate-style callers reuse the same URL lookup through GoToAppPage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Framework;
using GameScreen;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Used in InGame end results to ask user to rate app.
/// Settings come form the RemoteConfig key "AppRater".
/// </summary>
public class AppRater : AutoCreateSingleton<AppRater>
{
    /// <summary>
    /// Ascending milestones; the first entry is the minimum. A prompt fires only when the battle
    /// count equals a milestone exactly, so 30 can ask but 31 cannot.
    /// </summary>
    private static List<int> _battlesNeededToAsk = new List<int>
    { 
        5,30,80,150,250,500,1000
    };

    class SaveTag
    {
        /// <summary>
        /// Stored int: 1 means accepted, -1 means declined, and the default 0 means never answered.
        /// </summary>
        public static readonly string AskedForRating = "AppRaterAskedForRating";
        public static readonly string LastBattleAsked = "AppRaterLastBattleAsked";
    }

    class Config
    {
        public bool Enabled;
        public bool HardMessage;
        public bool InAppRating;
        public Dictionary<string, string> Url = new Dictionary<string, string> {{"*", "market://details?id=com.example.battletanksbeta"}};

        public static readonly Config Default = new Config();

        /// <summary>
        /// Returns the value of the first key found as a substring of SystemInfo.operatingSystem,
        /// otherwise the "*" entry. For example, with keys "Android" and "*", an OS string
        /// containing "Android" gets the Android URL.
        /// </summary>
        public string GetOSUrl()
        {
            if (Url == null)
            {
                return null;
            }
            
            string os = SystemInfo.operatingSystem;
            foreach (var item in Url)
            {
                if (os.Contains(item.Key))
                {
                    return item.Value;
                }
            }

            return Url.ContainsKey("*") ? Url["*"] : null;

        }
    }

    /// <summary>
    /// "__Internal" binds to a native function linked statically into the app binary, as on iOS
    /// builds.
    /// </summary>
    [DllImport("__Internal", EntryPoint = "_inAppRating")]
    private static extern void _inAppRating();

    public static bool AcceptedToRate
    {
        get { return PlayerPrefs.GetInt(SaveTag.AskedForRating, 0) > 0; }
    }

    public static bool DidNotRate
    {
        get { return PlayerPrefs.GetInt(SaveTag.AskedForRating, 0) < 0; }
    }

    private static Config GetConfig()
    {
        return RemoteConfig.Get("AppRater", Config.Default);
    }

    /// <summary>
    /// Only an accepted rating stops future prompts; a decline (-1) still allows asking at later
    /// milestones. Example: battles 80 with last asked 30 gives true; if last asked was already 80,
    /// it gives false.
    /// </summary>
    public static bool ShouldAskForRating(int battles)
    {
        if (battles < _battlesNeededToAsk[0])
        {
            return false;
        }

        if (AcceptedToRate)
        {
            return false;
        }

        int lastBattleShown = PlayerPrefs.GetInt(SaveTag.LastBattleAsked, -1);

        return _battlesNeededToAsk.Any(i => i == battles && i != lastBattleShown);
    }

    public static bool AskForRating(int battles)
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            return false;
        }

        var config = GetConfig();
        if (config.Enabled && ShouldAskForRating(battles))
        {
            Instance.ShowRatingPopup(config);
            // Recorded as soon as the popup starts, so a second call with the same count won't
            // show it again. It is written to disk by the PlayerPrefs.Save at the end of
            // RatingProcess.
            PlayerPrefs.SetInt(SaveTag.LastBattleAsked, battles);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Go directly to the app page in Store.
    /// </summary>
    public static void OpenAppPage()
    {
        Instance.GoToAppPage();
    }

    void ShowRatingPopup(Config config)
    {
        AskForReview(config.HardMessage);
        Analytics.ShowReviewPopup();
    }

    void AskForReview(bool hardMessage)
    {
        StartCoroutine(RatingProcess(hardMessage));
    }

    /// <summary>
    /// Runs on the singleton MonoBehaviour and polls window.Active once per frame until the popup
    /// closes.
    /// </summary>
    IEnumerator RatingProcess(bool hardMessage)
    {
        ScreenManager screenManager = FindObjectOfType<ScreenManager>();
        var window = screenManager.RatingPopup;
        window.Init(hardMessage);

        screenManager.AppendWindow(window);

        while (window.Active)
        {
            yield return null;
        }

        if (window.Result)
        {
            ContinueToRateURL();
            Analytics.ReviewAppSelected();
            // Setting 1 makes AcceptedToRate true, which suppresses every later prompt.
            PlayerPrefs.SetInt(SaveTag.AskedForRating, 1);
        }
        else
        {
            Analytics.CancelReviewSelected();
            PlayerPrefs.SetInt(SaveTag.AskedForRating, -1);
        }

        PlayerPrefs.Save();
    }

    public void ContinueToRateURL()
    {
        GoToAppPage();
    }

    void GoToAppPage()
    {
        Application.OpenURL(GetConfig().GetOSUrl());
    }

    void AppLikeOptionSelected(string option)
    {
        if (option == "like")
        {
            Analytics.LikeGameYesSelected();
            // A "like" answer chains straight into the rating popup using the current remote
            // config. The milestone check is skipped here.
            ShowRatingPopup(GetConfig());
        }
        else
        {
            Analytics.LikeGameNoSelected();
        }
    }

    void AppReviewOptionSelected(string option)
    {
        if (option == "review")
        {
            Analytics.ReviewAppSelected();
            ContinueToRateURL();
        }
        else
        {
            Analytics.CancelReviewSelected();
        }

        // Both answers end by destroying this singleton's GameObject.
        Destroy(gameObject);
    }
}
