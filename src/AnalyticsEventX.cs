/*
 * Counts what a user does in the first week after install, such as upgrades, respawns, real-money
 * purchase attempts, day-0 sessions and day-2 score. The counters are kept in memory and in
 * PlayerPrefs, and each day window's rules are checked after every change. Init must run first,
 * because every public method returns early while CurrentUser is null. When a rule matches, Log
 * sends that day/pop event to the analytics module and to Adjust. A flag stored in PlayerPrefs
 * stops each event from being sent twice for the same keychain.
 */
using System;
using System.Globalization;
using System.Linq;
using com.adjust.sdk;
using BRIBEVEL.Modules;
using UnityEngine;

// Class encapsulating the analytics for the EventX test
public static class AnalyticsEventX
{
    #region Members
    // Adjust events for IAA track
    private static readonly AdjustEvent[,] AdjustEvents =
    {
        // DSI 2
        { new AdjustEvent("ADJUST_EVENT_TOKEN_DSI2_POP5"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI2_POP10"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI2_POP20") },
        // DSI 4
        { new AdjustEvent("ADJUST_EVENT_TOKEN_DSI4_POP5"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI4_POP10"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI4_POP20") },
        // DSI 7
        { new AdjustEvent("ADJUST_EVENT_TOKEN_DSI7_POP5"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI7_POP10"), new AdjustEvent("ADJUST_EVENT_TOKEN_DSI7_POP20") },
    };

    // Current logged in user
    private static User CurrentUser = null;

    /// <summary>
    /// The member names, not their numbers, end up in PlayerPrefs keys through MakePrefsKey, so
    /// renaming a member orphans any value stored under its old name.
    /// </summary>
    private enum PrefsKey
    {
        InstallDate,
        Converted,
        NumRespawns,
        NumUpgrades,
        NumBuyProduct,
        NumSessionsDay0,
        NumPointsDay2,
        /// <summary>
        /// Never stored on its own: Log joins it with an event name to make one flag key per logged
        /// event.
        /// </summary>
        LoggedEvents,
    }

    /// <summary>
    /// Log uses a member's position among the values sorted by number as the row index into
    /// AdjustEvents, so Two, Four and Seven give rows 0, 1 and 2. The numbers themselves go into
    /// event names.
    /// </summary>
    private enum DsiType
    {
        Two = 2,
        Four = 4,
        Seven = 7,
    }

    /// <summary>
    /// Same scheme for columns: Five, Ten and Twenty give columns 0, 1 and 2. A new member needs a
    /// matching column in every row of AdjustEvents.
    /// </summary>
    private enum PopType
    {
        Five = 5,
        Ten = 10,
        Twenty = 20,
    }

    // Info about the current user
    private class User
    {
        public UniqueId Id;

        /// <summary>
        /// Held in UTC. Both day measures below subtract it from App.UserProfile.UtcNow.
        /// </summary>
        public DateTime InstallDate;

        public bool Converted;

        public bool IsUnitedStates;

        /// <summary>
        /// Init fills this from the inventory's upgrade total rather than from PlayerPrefs.
        /// UpgradeBought then counts it up.
        /// </summary>
        public int NumUpgrades;

        public int NumRespawns;

        public int NumBuyProduct;

        /// <summary>
        /// The SessionCount seen on the install calendar day. After that day it no longer changes.
        /// </summary>
        public int NumSessionsDay0;

        /// <summary>
        /// The score captured on calendar day 2, or later while it is still zero.
        /// </summary>
        public int NumPointsDay2;
    }
    #endregion

    #region Interface
    // Analytics init
    public static void Init(UniqueId userId)
    {
        // Read before the HasKey check below. On a first run GetString falls back to the current
        // UTC time in round-trip "O" form, and that value becomes the install date.
        // AdjustToUniversal keeps the parsed value in UTC.
        string prefsKeyId = MakePrefsKey(PrefsKey.InstallDate);
        CurrentUser = new User
        {
            Id = userId,
            InstallDate = DateTime.Parse(PlayerPrefs.GetString(prefsKeyId, App.UserProfile.UtcNow.ToString("O")), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
            Converted = PlayerPrefs.GetInt(MakePrefsKey(PrefsKey.Converted), 0) != 0,
            IsUnitedStates = String.Equals(BRIBEVEL.Region.Id, "us", StringComparison.InvariantCultureIgnoreCase),
            NumUpgrades = ComputeNumUpgrades(),
            NumRespawns = PlayerPrefs.GetInt(MakePrefsKey(PrefsKey.NumRespawns), 0),
            NumBuyProduct = PlayerPrefs.GetInt(MakePrefsKey(PrefsKey.NumBuyProduct), 0),
            NumSessionsDay0 = PlayerPrefs.GetInt(MakePrefsKey(PrefsKey.NumSessionsDay0), 0),
            NumPointsDay2 = PlayerPrefs.GetInt(MakePrefsKey(PrefsKey.NumPointsDay2), 0),
        };

        // Set in known state to detect missing value
        if (!PlayerPrefs.HasKey(prefsKeyId))
        {
            // Written only when the key is absent, so the first Init for this keychain fixes the
            // install date and later runs read it back.
            PlayerPrefs.SetString(prefsKeyId, CurrentUser.InstallDate.ToString("O"));

            PlayerPrefs.Save();
        }

        // Update events
        UpdateSession();
        // Both counters are refreshed before CheckAll so that the rules see today's values.
        UpdateScore();

        // Check events
        CheckAll();
    }

    // User uses instant respawn
    public static void InstantRespawn(int cost)
    {
        // Calls made before Init are dropped, not counted.
        if (CurrentUser == null)
        {
            return;
        }

        CurrentUser.NumRespawns++;

        // Stored at once so the count survives a restart. Init reads it back.
        PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.NumRespawns), CurrentUser.NumRespawns);

        PlayerPrefs.Save();

        // Check events
        CheckAll();
    }

    // User buys upgrade
    public static void UpgradeBought(TankData.Item.BuyablePartUpgrade upgrade)
    {
        if (CurrentUser == null)
        {
            return;
        }

        CurrentUser.NumUpgrades++;

        PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.NumUpgrades), CurrentUser.NumUpgrades);

        PlayerPrefs.Save();

        // Check events
        CheckAll();
    }

    // User tries to buy product
    public static void AttemptBuyProduct(Store.Order order)
    {
        if (CurrentUser == null)
        {
            return;
        }

        // Only purchases in the Iap currency count. Orders in any other currency are ignored.
        if (order.Currency != Store.Currency.Iap)
        {
            return;
        }

        CurrentUser.NumBuyProduct++;

        PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.NumBuyProduct), CurrentUser.NumBuyProduct);

        PlayerPrefs.Save();

        // Check events
        CheckAll();
    }

    // User buys product
    public static void BoughtProduct(Store.Order order)
    {
        if (CurrentUser == null)
        {
            return;
        }

        if (order.Currency != Store.Currency.Iap)
        {
            return;
        }

        // Converted is only ever set to true here. Once stored, it satisfies the Converted branch
        // of every rule.
        CurrentUser.Converted = true;

        PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.Converted), CurrentUser.Converted ? 1 : 0);

        PlayerPrefs.Save();

        // Check events
        CheckAll();
    }

    // Start session
    public static void StartSession()
    {
        if (CurrentUser == null)
        {
            return;
        }

        // Identify session to collect sessions info on day 0
        UpdateSession();

        // Check events
        CheckAll();
    }

    // Player score has changed
    public static void ScoreChanged()
    {
        if (CurrentUser == null)
        {
            return;
        }

        // Identify score to collect num points on day 2
        UpdateScore();

        // Check events
        CheckAll();
    }
    #endregion

    #region Private methods
    // Identify session to collect sessions info on day 0
    private static void UpdateSession()
    {
        if (DateDaysSinceInstall == 0)
        {
            // Overwritten at each call on day 0, so the stored value is the session count at the
            // last day-0 call.
            CurrentUser.NumSessionsDay0 = Analytics.SessionCount;

            PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.NumSessionsDay0), CurrentUser.NumSessionsDay0);

            PlayerPrefs.Save();
        }
    }

    // Identify score to collect num points on day 2
    private static void UpdateScore()
    {
        // Example: with no call during day 2, the first call on day 3 still sees 0 and captures
        // the score then. A stored non-zero value is kept after day 2, but a captured score of 0
        // leaves the branch open.
        if (DateDaysSinceInstall == 2 || (DateDaysSinceInstall > 2 && CurrentUser.NumPointsDay2 == 0))
        {
            CurrentUser.NumPointsDay2 = App.UserProfile.Stats.Score;

            PlayerPrefs.SetInt(MakePrefsKey(PrefsKey.NumPointsDay2), CurrentUser.NumPointsDay2);

            PlayerPrefs.Save();
        }
    }

    // Check all events
    private static void CheckAll()
    {
        // Whole elapsed days, truncated: 2 days 23 hours gives 2, so DSI 2 is still checked. The
        // windows nest, so on day 1 all three are checked. This differs from DateDaysSinceInstall:
        // for an install at 23:00 checked at 01:00 the next day, this gives 0 and that gives 1.
        int days = (int)TimeSinceInstall.TotalDays;

        // Check DSI 2
        if (days <= 2)
        {
            // Rules may match on every call; Log alone stops repeats.
            CheckDsiTwo();
        }

        // Check DSI 4
        if (days <= 4)
        {
            CheckDsiFour();
        }

        // Check DSI 7
        if (days <= 7)
        {
            CheckDsiSeven();
        }
    }

    // Check DSI 2 events
    private static void CheckDsiTwo()
    {
        // Check POP 5
        if ((CurrentUser.NumUpgrades >= 28 ||
             ((CurrentUser.NumUpgrades >= 15 &&
               CurrentUser.NumUpgrades <= 27 &&
               CurrentUser.NumRespawns <= 23) ||
               CurrentUser.Converted)))
        {
            // Converted or 28+ upgrades match alone. 15 to 27 upgrades match only with at most 23
            // respawns.
            Log(DsiType.Two, PopType.Five);
        }

        // Check POP 10
        if ((CurrentUser.NumUpgrades >= 15 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
              CurrentUser.Converted))
        {
            Log(DsiType.Two, PopType.Ten);
        }

        // Check POP 20
        if ((CurrentUser.NumUpgrades >= 15 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumPointsDay2 >= 597) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumPointsDay2 <= 596 &&
               CurrentUser.NumUpgrades >= 7) ||
               CurrentUser.Converted))
        {
            // Outside the US the day-2 score splits the rule: 597 or more matches, and 596 or less
            // needs 7+ upgrades.
            Log(DsiType.Two, PopType.Twenty);
        }
    }

    // Check DSI 4 events
    private static void CheckDsiFour()
    {
        // Check POP 5
        if (CurrentUser.NumUpgrades >= 19 ||
            CurrentUser.Converted)
        {
            Log(DsiType.Four, PopType.Five);
        }

        // Check POP 10
        if ((CurrentUser.NumUpgrades >= 19 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumBuyProduct >= 1 &&
               App.UserProfile.Stats.Score >= 590) ||
               CurrentUser.Converted))
        {
            // This rule reads the live score, not a stored counter, so it can change between calls
            // without any tracked action.
            Log(DsiType.Four, PopType.Ten);
        }

        // Check POP 20
        if ((CurrentUser.NumUpgrades >= 19 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumBuyProduct >= 1 &&
               App.UserProfile.Stats.Score >= 590) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumBuyProduct >= 1 &&
               App.UserProfile.Stats.Score <= 589 &&
               CurrentUser.NumUpgrades >= 6) ||
               CurrentUser.Converted))
        {
            Log(DsiType.Four, PopType.Twenty);
        }
    }

    // Check DSI 7 events
    private static void CheckDsiSeven()
    {
        // Check POP 5
        if (CurrentUser.NumUpgrades >= 29 ||
            CurrentUser.Converted)
        {
            Log(DsiType.Seven, PopType.Five);
        }

        // Check POP 10
        if ((CurrentUser.NumUpgrades >= 19 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
              CurrentUser.Converted))
        {
            Log(DsiType.Seven, PopType.Ten);
        }

        // Check POP 20
        if ((CurrentUser.NumUpgrades >= 19 ||
             (CurrentUser.IsUnitedStates &&
              CurrentUser.NumBuyProduct >= 1) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumBuyProduct >= 1 &&
               App.UserProfile.Stats.Score >= 810) ||
             (!CurrentUser.IsUnitedStates &&
               CurrentUser.NumBuyProduct >= 1 &&
               App.UserProfile.Stats.Score <= 809 &&
               CurrentUser.NumSessionsDay0 <= 1) ||
               CurrentUser.Converted))
        {
            Log(DsiType.Seven, PopType.Twenty);
        }
    }

    // Count number of upgrades
    private static int ComputeNumUpgrades()
    {
        // Sums TotalUpgrades over tank items only, because OfType skips other inventory entries.
        // An empty inventory gives 0.
        return App.UserProfile.Inventory.OfType<TankData.Item>().Aggregate(0, (total, i) => total += i.PartsUpgrades.TotalUpgrades());
    }

    // Days since install
    private static int DateDaysSinceInstall
    {
        // Compares calendar dates only, dropping the time of day.
        get { return (int)(App.UserProfile.UtcNow.Date - CurrentUser.InstallDate.Date).TotalDays; }
    }

    // Time since install
    private static TimeSpan TimeSinceInstall
    {
        get { return App.UserProfile.UtcNow - CurrentUser.InstallDate; }
    }

    // Make prefs key
    private static string MakePrefsKey(PrefsKey key)
    {
        // Produces keys such as "EventX_<keychain>_NumRespawns", so each keychain keeps its own
        // values.
        return "EventX_" + App.KeychainToShow() + "_" + key;
    }

    private static string MakePrefsKey(PrefsKey key, string name)
    {
        // Adds a suffix, e.g. "..._LoggedEvents_dsi7_pop20".
        return "EventX_" + App.KeychainToShow() + "_" + key + "_" + name;
    }

    // Log event
    private static void Log(DsiType dsi, PopType pop)
    {
        // Example: Seven and Twenty give "dsi7_pop20", sent as "eventx_dsi7_pop20".
        string eventName = "dsi" + (int)dsi + "_pop" + (int)pop;

        string prefsKey = MakePrefsKey(PrefsKey.LoggedEvents, eventName);

        // Check if event is not already logged
        if (PlayerPrefs.HasKey(prefsKey))
        {
            // Sent once per event per keychain. The flag stays even when the rule matches again.
            return;
        }

        // Construct the properties
        var analyticsProperties = new System.Collections.Generic.Dictionary<string, object>();

        // Picks the item with the highest Tier. With no tank items it is null, and an empty name
        // is sent.
        TankData.Item BestSavedItem = App.UserProfile.Inventory.OfType<TankData.Item>().OrderByDescending(t => t.Tier).FirstOrDefault();

        // Send the event
        analyticsProperties.Add("converted", CurrentUser.Converted);
        analyticsProperties.Add("seconds_since_install", (int)TimeSinceInstall.TotalSeconds);
        analyticsProperties.Add("num_upgrades", CurrentUser.NumUpgrades);
        analyticsProperties.Add("num_respawns", CurrentUser.NumRespawns);
        analyticsProperties.Add("num_points", App.UserProfile.Stats.Score);
        analyticsProperties.Add("num_sessions_d0", CurrentUser.NumSessionsDay0);
        analyticsProperties.Add("num_points_d2", CurrentUser.NumPointsDay2);
        analyticsProperties.Add("highest_tank", BestSavedItem != null ? BestSavedItem.Name : string.Empty);
        analyticsProperties.Add("model", "tree_dsi" + (int)dsi + "_prod_20170901");

        BRIBEVEL.Modules.Analytics.LogEvent("eventx_" + eventName, analyticsProperties, false);

        // Log in prefs
        PlayerPrefs.SetInt(prefsKey, 1);

        // The flag is saved before the Adjust call below.
        PlayerPrefs.Save();

        // Track in Adjust
        int dsiId = Array.IndexOf(Enum.GetValues(typeof(DsiType)), dsi);
        // Enum.GetValues returns values sorted by number. Example: Seven is at index 2 and Ten at
        // index 1, so AdjustEvents[2,1] is tracked.
        int popId = Array.IndexOf(Enum.GetValues(typeof(PopType)), pop);
        Adjust.trackEvent(AdjustEvents[dsiId, popId]);
    }
    #endregion
}
