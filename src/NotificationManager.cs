/*
 * Builds the player's local notification schedule from profile state, and supplies the user id and
 * opt-out categories used for remote pushes. Awake creates the opt-out set, loads the stored
 * mention preference and subscribes to App.ServerSyncDone. Start asks for permission and registers
 * Scheduler and RetentionMEssages as callbacks with Notifications. Each sync, ServerSyncDone
 * replaces Notifications.UserPushData from the profile's public id and the current opt-outs;
 * changing MentionOptOut after Awake triggers the same rebuild at once. Scheduler reads
 * App.UserProfile and the related managers on every call and builds a new list, keeping no
 * schedule between calls.
 */
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using GameNotification = BRIBEVEL.Modules.Notifications.GameNotification;
using UnityEngine;

public class NotificationManager : MonoBehaviour
{

    /// <summary>
    /// Keep a hash of the optOut Categories.
    /// </summary>
    private HashSet<string> _optOuts;

    /// <summary>
    /// Pending orders retrieved from the Store.
    /// </summary>
    private Store.OrderCollection _pendingOrders;

    /// <summary>
    /// A list of LocalizationKey to give different messages over time.
    /// </summary>
    [SerializeField]
    private LocalizationKey[] messages;
    
    /// <summary>
    /// A LocalizationKey showing when the energy is full again.
    /// </summary>
    [SerializeField]
    private LocalizationKey _fullEnergyMessage;

    /// <summary>
    /// League related Notifications.
    /// </summary>
    [SerializeField]
    private LocalizationKey[] _leagueRemaning4H;
    [SerializeField]
    private LocalizationKey[] _leagueRemaning32H;
    [SerializeField]
    private LocalizationKey[] _leagueRemaning52H;
    [SerializeField]
    private LocalizationKey[] _newLeague;

    /// <summary>
    /// Daily mission notifications.
    /// </summary>
    [SerializeField] private LocalizationKey[] _dailyMissionMorning;
    [SerializeField] private LocalizationKey[] _dailyMissionAfternoon;

    /// <summary>
    /// Retention related messages.
    /// </summary>
    [SerializeField]
    private LocalizationKey[] _retention;

    /// <summary>
    /// Coupon related messages.
    /// </summary>
    [SerializeField]
    private LocalizationKey _couponRemaining3d;
    [SerializeField]
    private LocalizationKey _couponRemaining1h;


    /// <summary>
    /// Offer remaining.
    /// Parameters needed: Offer Title
    /// </summary>
    [SerializeField]
    private LocalizationKey _offerRemaining1H;

    /// <summary>
    /// When a ban ends.
    /// </summary>
    [SerializeField]
    private LocalizationKey _banEnded;

    [SerializeField] private LocalizationKey _forgotToOpenChest;
    [SerializeField] private LocalizationKey _chestReady;
    [SerializeField] private LocalizationKey _slotsEmpty;

    /// <summary>
    /// U - clanMissionStarted
    /// </summary>
    [SerializeField]
    private LocalizationKey _contributionClanMissionStarted;

    /// <summary>
    /// U - clanMission1DayLeft
    /// </summary>
    [SerializeField]
    private LocalizationKey _contributionClanMission1DayLeft;

    /// <summary>
    /// U - clanRewardPhaseStarted
    /// </summary>
    [SerializeField]
    private LocalizationKey _collectionClanMissionStarted;
    
    /// <summary>
    /// U - claimClanMission1DayLeft
    /// </summary>
    [SerializeField]
    private LocalizationKey _collectClanMission1DayLeft;

    [SerializeField]
    private LocalizationKey _piggyBankExpiring1DayLeft;

    [SerializeField]
    private LocalizationKey _piggyBankExpiring2Hours;
    
    /// <summary>
    /// The push notification push key.
    /// </summary>
    private static readonly string _pushKey = "NotificationManager_push";

    /// <summary>
    /// The opt out key used on the server to flag as mentions opt outs
    /// </summary>
    private static readonly string _mentionOptOutKey = "mention_optOut";

    
    /// <summary>
    /// Create a player prefs key for the user categories.
    /// </summary>
    /// <param name="key">To be encoded</param>
    /// <returns></returns>
    private string PushPlayerPrefKey(string key)
    {
        // Joins the shared prefix and the category with a colon, e.g. "mention_optOut" becomes
        // "NotificationManager_push:mention_optOut".
        return string.Format("{0}:{1}", _pushKey, key);
    }

    /// <summary>
    /// Private property for an optout.
    /// Also refereshes the settings in the server.
    /// </summary>
    private int _mentionOptOut = -1;

    /// <summary>
    /// Gets and sets the mention opt out.
    /// </summary>
    public bool MentionOptOut
    {
        get
        {
            // Both 0 and the unset value -1 read as false.
            return _mentionOptOut == 1;
        }
        set
        {
            // init is true only on the first assignment, made from Awake while the field is still
            // -1, so the value just read from PlayerPrefs is neither written back nor synced.
            bool init = _mentionOptOut == -1;
            if (value)
            {
                // The set holds the category name "mention", not the PlayerPrefs key used below;
                // the set is what reaches the server through UserPushData.
                _optOuts.Add("mention");
                _mentionOptOut = 1;
            }
            else
            {
                _optOuts.Remove("mention");
                _mentionOptOut = 0;
            }
            
            // Later changes are persisted and pushed at once by rebuilding UserPushData; if no
            // profile is loaded yet, ServerSyncDone does nothing and the new set goes out on the
            // next sync.
            if (!init)
            {
                PlayerPrefs.SetInt(PushPlayerPrefKey(_mentionOptOutKey), _mentionOptOut);
                PlayerPrefs.Save();
                ServerSyncDone();
            }
        }
    }

    /// <summary>
    /// Initialize OptOuts at Awake.
    /// </summary>
    private void Awake()
    {
        // Must exist before the next line, because the MentionOptOut setter adds to or removes
        // from it.
        _optOuts = new HashSet<string>();
        // A missing preference defaults to 0, so a new install starts opted in to mentions.
        MentionOptOut = PlayerPrefs.GetInt(PushPlayerPrefKey(_mentionOptOutKey), 0) == 1;
        // Paired with the unsubscribe in OnDestroy.
        App.ServerSyncDone += ServerSyncDone;
    }

    /// <summary>
    /// Initialize the Notifications.
    /// </summary>
    void Start()
    {
        // Start runs after Awake, so the opt-out set and the sync subscription already exist when
        // the callbacks are registered.
        Notifications.AskForPermission();
        // Only the method is handed over; Notifications decides when Scheduler and
        // RetentionMEssages are invoked, and each call recomputes from current state.
        Notifications.RegisterLocalScheduler(Scheduler);
        Notifications.RegisterCustomRetentationMessages(RetentionMEssages);
    }

    /// <summary>
    /// Hook ourselves to the ServerSyncDone event.
    /// At that time, the user profile is recovered and we can use it to create the user data
    /// to identify the user with the notification manager.
    /// </summary>
    private void ServerSyncDone()
    {
        if (App.UserProfile != null)
		{
           
			// A new UserData is built on each sync, and it is given the _optOuts set itself along
			// with the profile's public id as a string.
			Notifications.UserPushData = new Notifications.UserData(App.UserProfile.PublicId.ToString(), _optOuts);
		}
    }


    /// <summary>
    /// OnDestroy. Remove our assignation to the event in App.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribes only while the App singleton is still valid.
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= ServerSyncDone;
        }
    }

    /// <summary>
    /// Convert the LocalizationKeys at _retention to notifications.
    /// </summary>
    /// <returns>All the sceduled notifications with the localized text</returns>
    private GameNotification[] RetentionMEssages()
    {
        // One notification per retention key carrying only the localized text; fire date and
        // analytics id are left at their defaults. An empty _retention yields an empty array.
        var ret = new List<GameNotification>();
        foreach (var localKey in _retention)
        {
            var messageNotification = new GameNotification();
            messageNotification.message = localKey.GetLocalized();
            ret.Add(messageNotification);
        }
        
        return ret.ToArray();
    }

    /// <summary>
    /// Main Directive for this game. Check various status for the user and schedule
    /// notifications based on that.
    /// </summary>
    /// <returns>A list of GameNotification</returns>
    private IEnumerable<GameNotification> Scheduler()
    {

        //We need to wait for the profile to be ready
        var schedule = new List<GameNotification>();
        // Until the App exists and a real profile is loaded, an empty schedule is returned, so
        // early calls schedule nothing.
        if (!Framework.Singleton<App>.IsValid || App.UserProfile == null || App.UserProfile.Id == UniqueId.Empty)
        {
            return schedule;
        }

        //If the profile is banned, no notification should be sent but a notification to arrive when the ban and.
        if (App.UserProfile.IsBanned)
        {
            // A banned profile gets only the ban-ended notice; returning here skips every other
            // section.
            var banEnded = new GameNotification();
            banEnded.message = _banEnded.GetLocalized();
            // Uses BannedUntil.Value, so a banned profile is expected to carry an end time.
            banEnded.fireUTCDate = App.UserProfile.BannedUntil.Value;
            banEnded.analyticsId = string.Format("{0}{1}", "Ban", "Ended");
            schedule.Add(banEnded);
            return schedule;
        }

        //Upgrade of items.
        //Get all the orders that are pending and get the ones
        var pendingUpgrade =
            App.UserProfile.Orders.Where(x => x.State == Store.OrderState.PendingDelivery && x.DeliverTime.HasValue);
        // Only pending orders that have a delivery time are considered.
        foreach (var po in pendingUpgrade)
        {
            // SingleOrDefault gives null when there is no claimable and throws when there are
            // several; only part upgrades go on.
            var claim = po.Buyable.Claimables.SingleOrDefault();
            var part = claim as TankData.Item.BuyablePartUpgrade;
            if (part != null)
            {
                var completionDate = po.DeliverTime.Value;
                // The message names the level being reached, e.g. a part at level 3 is shown as
                // "4".
                var level = part.Level + 1;

                //When the upgrade is done.
                var almostClose = new GameNotification();
                // A message is drawn at random for each notification, so the three reminders may
                // read differently; tank title, part title and level are the format arguments in
                // that order.
                almostClose.message = string.Format(
                    messages[UnityEngine.Random.Range(0, messages.Length)].GetLocalized(),
                    part.Tank.Title,
                    part.Part.Title,
                    level.ToString());
                almostClose.fireUTCDate = completionDate;
                almostClose.analyticsId = string.Format("{0}{1}", "PendingDeliveryUpgrade", "AtDoneTime");
                schedule.Add(almostClose);

                //Six hours after.
                var sixHours = new GameNotification();
                sixHours.message = string.Format(messages[UnityEngine.Random.Range(0, messages.Length)].GetLocalized(),
                    part.Tank.Title,
                    part.Part.Title,
                    level.ToString());
                // Same part, fired six hours after the delivery time.
                sixHours.fireUTCDate = completionDate.AddHours(6);
                sixHours.analyticsId = string.Format("{0}{1}", "PendingDeliveryUpgrade", "SixHoursAfterDone");
                schedule.Add(sixHours);

                //Twelve hours later.
                var twelveHours = new GameNotification();
                twelveHours.message = string.Format(
                    messages[UnityEngine.Random.Range(0, messages.Length)].GetLocalized(),
                    part.Tank.Title,
                    part.Part.Title,
                    level.ToString());
                // Third and last reminder, twelve hours after delivery.
                twelveHours.fireUTCDate = completionDate.AddHours(12);
                twelveHours.analyticsId = string.Format("{0}{1}", "PendingDeliveryUpgrade", "TwelveHoursAfterDone");
                schedule.Add(twelveHours);
            }
        }

        //bar full.
        if (!App.UserProfile.IsEnergyFull)
        {
            // Three notices with the same text, at the full-recharge time and then 6 and 12 hours
            // later; nothing is scheduled when energy is already full.
            var fullDate = App.UserProfile.FullRechargeEnergyTime;
            var full = new GameNotification();
            full.message = _fullEnergyMessage.GetLocalized();
            full.fireUTCDate = fullDate;
            full.analyticsId = string.Format("{0}{1}", "FullEnergy", "AtFull");
            schedule.Add(full);

            //6 hours after.
            full = new GameNotification();
            full.message = _fullEnergyMessage.GetLocalized();
            full.fireUTCDate = fullDate.AddHours(6);
            full.analyticsId = string.Format("{0}{1}", "FullEnergy", "SixHoursAfter");
            schedule.Add(full);

            //12 hours after.
            full = new GameNotification();
            full.message = _fullEnergyMessage.GetLocalized();
            full.fireUTCDate = fullDate.AddHours(12);
            full.analyticsId = string.Format("{0}{1}", "FullEnergy", "TwelveHoursAfter");
            schedule.Add(full);
        }

        //League reset warning. 4 hours left
        var utcNow = System.DateTime.UtcNow;
        // Midnight of the current UTC day, used as the start for the weekly loops below.
        var daySinceReferenceDate = new System.DateTime(utcNow.Year, utcNow.Month, utcNow.Day);
        var nextLeague = App.UserProfile.NextLeagueReset;
        // This week's warning is added only when more than four hours remain, e.g. reset in 10 h
        // fires in 6 h, reset in 3 h is skipped.
        if ((nextLeague - utcNow).TotalHours > 4)
        {
            var leagueRemaining4H = new GameNotification();
            leagueRemaining4H.message = _leagueRemaning4H[UnityEngine.Random.Range(0, _leagueRemaning4H.Length)].GetLocalized();
            leagueRemaining4H.fireUTCDate = nextLeague.AddHours(-4);
            leagueRemaining4H.analyticsId = string.Format("{0}{1}{2}", "League", "FourHoursForReset", "ThisWeek");
            schedule.Add(leagueRemaining4H);
        }

        // The warning for the following week's reset is always added, at the same hour seven days
        // later.
        var leagueRemaining4Hnext = new GameNotification();        
        leagueRemaining4Hnext.message = _leagueRemaning4H[UnityEngine.Random.Range(0, _leagueRemaning4H.Length)].GetLocalized();
        leagueRemaining4Hnext.fireUTCDate = nextLeague.AddHours(-4).AddDays(7);
        leagueRemaining4Hnext.analyticsId = string.Format("{0}{1}{2}", "League", "FourHoursForReset", "NextWeek");
        schedule.Add(leagueRemaining4Hnext);


        //Random messages for Friday, Saturday, Monday
        var oneSaturday = 0;
        var oneFriday = 0;
        var oneMonday = 0;

        // Walks 15 days starting today, so each of Friday, Saturday and Monday comes up two or
        // three times; the per-day counters number them in the analytics id, e.g.
        // "LeagueFriday20h0" then "LeagueFriday20h1".
        for (var i = 0; i < 15; ++i)
        {
            // Friday at 20:00 UTC uses the 52-hour keys.
            if (daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Friday)
            {
                var fridayNotification = new GameNotification();
                fridayNotification.message = _leagueRemaning52H[UnityEngine.Random.Range(0, _leagueRemaning52H.Length)].GetLocalized();
                fridayNotification.fireUTCDate = daySinceReferenceDate.AddHours(20); //20hour
                fridayNotification.analyticsId = string.Format("{0}{1}{2}", "League", "Friday20h", oneFriday.ToString());
                schedule.Add(fridayNotification);
                oneFriday++;
            }
            else if(daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Saturday)
            {
                var saturdayNotification = new GameNotification();
                // Saturday at 16:00 UTC uses the 32-hour keys.
                saturdayNotification.message = _leagueRemaning32H[UnityEngine.Random.Range(0, _leagueRemaning32H.Length)].GetLocalized();
                saturdayNotification.fireUTCDate = daySinceReferenceDate.AddHours(16); //16hour
                saturdayNotification.analyticsId = string.Format("{0}{1}{2}", "League", "Saturday16h", oneSaturday.ToString());
                schedule.Add(saturdayNotification);
                oneSaturday++;
            }
            else if (daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Monday)
            {
                var mondayNotification = new GameNotification();
                // Monday at 20:00 UTC uses the new-league keys.
                mondayNotification.message = _newLeague[UnityEngine.Random.Range(0, _newLeague.Length)].GetLocalized();
                mondayNotification.fireUTCDate = daySinceReferenceDate.AddHours(20); //20hour
                mondayNotification.analyticsId = string.Format("{0}{1}{2}", "League", "Monday20h", oneMonday.ToString());
                schedule.Add(mondayNotification);
                oneMonday++;
            }

            // Day step shared by all three branches; days that match none are passed over.
            daySinceReferenceDate = daySinceReferenceDate.AddDays(1);
        }

        // Daily mission reminders need the missions manager to exist and the feature to be
        // enabled.
        if (App.MissionsManager != null && App.MissionsManager.DailyMissionEnabled)
        {
            //Daily Missions.
            daySinceReferenceDate = new System.DateTime(utcNow.Year, utcNow.Month, utcNow.Day);
            // The date is reset to today before this second 15-day walk.
            for (var i = 0; i < 15; ++i)
            {
                // Tuesday, Thursday and Sunday get a morning message at 10:00 UTC.
                if (daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Tuesday
                    || daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Thursday
                    || daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Sunday)
                {
                    var notification = new GameNotification();
                    notification.message = _dailyMissionMorning[UnityEngine.Random.Range(0, _dailyMissionMorning.Length)].GetLocalized();
                    notification.fireUTCDate = daySinceReferenceDate.AddHours(10); //10hour
                    // The id holds the day name and the loop index, e.g. "DailyMissionsTuesday3".
                    notification.analyticsId = string.Format("{0}{1}{2}", "DailyMissions", daySinceReferenceDate.DayOfWeek.ToString(), i.ToString());
                    // Slots already past, such as today's 10:00 when it is now noon, are dropped.
                    if (notification.fireUTCDate > utcNow)
                    {
                        schedule.Add(notification);
                    }
                }
                else if (daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Wednesday)
                {
                    var notification = new GameNotification();
                    notification.message = _dailyMissionAfternoon[UnityEngine.Random.Range(0, _dailyMissionAfternoon.Length)].GetLocalized();
                    // Wednesday gets the afternoon message at 18:00 UTC.
                    notification.fireUTCDate = daySinceReferenceDate.AddHours(18);
                    notification.analyticsId = string.Format("{0}{1}{2}", "DailyMissions", daySinceReferenceDate.DayOfWeek.ToString(), i.ToString());
                    if (notification.fireUTCDate > utcNow)
                    {
                        schedule.Add(notification);
                    }
                }

                daySinceReferenceDate = daySinceReferenceDate.AddDays(1);
            }
        }

        // Clan warnings need a clan and an active clan mission from the missions manager.
        if (App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null && App.MissionsManager != null && App.MissionsManager.ClanMission != null)
        {

            //Warnings about clan missions.
            daySinceReferenceDate = new System.DateTime(utcNow.Year, utcNow.Month, utcNow.Day);
            // DayOfWeek numbers Sunday 0 through Saturday 6, so this covers Monday to Friday.
            if (daySinceReferenceDate.DayOfWeek >= System.DayOfWeek.Monday && daySinceReferenceDate.DayOfWeek < System.DayOfWeek.Saturday)
            {

                // On weekdays DayOfWeek matches the ISO number (Monday 1 to Friday 5), so the
                // difference is the day offset within this week, e.g. Wednesday (3) with claim day
                // 5 gives Friday at 10:00; a claim day earlier than today gives a date already
                // past.
                var beginClaimDate = daySinceReferenceDate.AddDays(App.MissionsManager.ClanMission.mission.Data.BeginClaimIsoWeekday - (int)daySinceReferenceDate.DayOfWeek).AddHours(10);

                var clanMissionStarted = new GameNotification();
                clanMissionStarted.message = _collectionClanMissionStarted.GetLocalized();
                clanMissionStarted.fireUTCDate = beginClaimDate;
                // The analytics id is the localization key's name.
                clanMissionStarted.analyticsId = _collectionClanMissionStarted.name;
                schedule.Add(clanMissionStarted);

                // Monday to Thursday also get the contribution one-day-left notice, one day before
                // the claim phase begins.
                if (daySinceReferenceDate.DayOfWeek < System.DayOfWeek.Friday)
                {
                    var clanMission1DayLEft = new GameNotification();
                    clanMission1DayLEft.message = _contributionClanMission1DayLeft.GetLocalized();
                    clanMission1DayLEft.fireUTCDate = beginClaimDate.AddDays(-1);
                    clanMission1DayLEft.analyticsId = _contributionClanMission1DayLeft.name;
                    schedule.Add(clanMission1DayLEft);
                }
            }
            else //Inside the weekend.
            {

                var contributionDate = daySinceReferenceDate;
                var claimDate = daySinceReferenceDate;
                if (daySinceReferenceDate.DayOfWeek == System.DayOfWeek.Saturday)
                {
                    // Saturday: contribution-started on Monday 10:00 and claim one-day-left on
                    // Sunday 10:00.
                    contributionDate = daySinceReferenceDate.AddDays(2).AddHours(10);
                    claimDate = daySinceReferenceDate.AddDays(1).AddHours(10);
                }
                else //Sunday.
                {
                    // Sunday: contribution-started on Monday 10:00 and claim one-day-left today at
                    // 10:00.
                    contributionDate = daySinceReferenceDate.AddDays(1).AddHours(10);
                    claimDate = daySinceReferenceDate.AddHours(10);
                }

                var clanMissionStarted = new GameNotification();
                clanMissionStarted.message = _contributionClanMissionStarted.GetLocalized();
                clanMissionStarted.fireUTCDate = contributionDate;
                clanMissionStarted.analyticsId = _contributionClanMissionStarted.name;
                schedule.Add(clanMissionStarted);

                var claimClanMission1DayLeft = new GameNotification();
                claimClanMission1DayLeft.message = _collectClanMission1DayLeft.GetLocalized();
                claimClanMission1DayLeft.fireUTCDate = claimDate;
                claimClanMission1DayLeft.analyticsId = _collectClanMission1DayLeft.name;
                schedule.Add(claimClanMission1DayLeft);
            }
        }

        //Check expiration on Offers.
        var offersGood = App.OffersStats.GetAllAvaiableOffer();
        // Each offer reported as available gets at most one notice, an hour before its stored end
        // time.
        foreach (var offer in offersGood)
        {
            GameNotification offerNotif = new GameNotification();
            // Offers without an unlocked rank fall back to the rank for a score of 0.
            RankData unlockedRank = offer.UnlockedRank != null ? offer.UnlockedRank : App.Ranks.GetByScore(0);
            // The offer title is itself a format string filled with the rank title, and the result
            // fills the offer-remaining message.
            offerNotif.message = string.Format(_offerRemaining1H.GetLocalized(), string.Format(offer.Title, unlockedRank.Title));
            // End times are read from PlayerPrefs under the offer's expiration key; the "NOT-SET"
            // default means none was stored and the offer is skipped.
            var endTime = PlayerPrefs.GetString(App.OffersStats.GetExpirationKey(offer.Data), "NOT-SET");
            if (endTime != "NOT-SET")
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read.
                var parsedEndTime = System.DateTime.Parse(endTime);
                // Only when more than an hour remains, e.g. 3 h left fires in 2 h; otherwise the
                // notification built above is discarded.
                if ((parsedEndTime - utcNow).TotalHours > 1)
                {
                    offerNotif.fireUTCDate = parsedEndTime.AddHours(-1);
                    offerNotif.analyticsId = string.Format("{0}{1}", App.OffersStats.GetExpirationKey(offer.Data), "OneHourWarning");
                    schedule.Add(offerNotif);
                }
            }
        }

        //Chest Empty, not opening... 
        if (App.UserProfile.ChestsTutorialDone)
        {
            // Three exclusive cases once the chest tutorial is done: all slots empty, chests
            // present but none delivering, or a chest delivering.
            if (App.UserProfile.ChestSlots.AllSlotsEmpty())
            {
                //No chest in the slots.
                var noChests = new GameNotification();
                noChests.message = string.Format(_slotsEmpty.GetLocalized());
                // Empty slots get a reminder one hour from now.
                noChests.fireUTCDate = utcNow.AddHours(1);
                noChests.analyticsId = _slotsEmpty.name;
                schedule.Add(noChests);
            }
            else if (!App.UserProfile.ChestSlots.IsAnyChestDelivering())
            {
                //Forgot to open chest
                var forgotOpen = new GameNotification();
                forgotOpen.message = string.Format(_forgotToOpenChest.GetLocalized());
                // Chests waiting but none delivering get a reminder one minute from now.
                forgotOpen.fireUTCDate = utcNow.AddMinutes(1);
                forgotOpen.analyticsId = _forgotToOpenChest.name;
                schedule.Add(forgotOpen);
            }
            else
            {
                //Chest ready.
                var chestSlot = App.UserProfile.ChestSlots.GetDeliveringChest();
                if (chestSlot != null)
                {
                    var chestData = App.Chests.Get(chestSlot.ItemId);
                    if (chestData != null)
                    {
                        var chestReady = new GameNotification();
                        chestReady.message = string.Format(_chestReady.GetLocalized(), chestData.Title);
                        chestReady.fireUTCDate = chestSlot.DeliverTime;
                        // Id is the key name, the chest data name and a suffix, so the two
                        // reminders for one chest stay distinct.
                        chestReady.analyticsId = _chestReady.name + chestData.name + "First";
                        schedule.Add(chestReady);
                        var chestReadyReminder = new GameNotification();
                        chestReadyReminder.message = chestReady.message;
                        // Same text repeated four hours after delivery.
                        chestReadyReminder.fireUTCDate = chestSlot.DeliverTime.AddHours(4);
                        chestReadyReminder.analyticsId = _chestReady.name + chestData.name + "4HoursLater";
                        schedule.Add(chestReadyReminder);
                    }
                }
            }
        }

        // Coupons. Ending at 3 days.
        if (App.UserProfile.DiscountCoupon != null || App.UserProfile.HcRewardCoupon != null)
        {
            // When both coupons exist, the discount coupon's expiry is used and the reward coupon
            // is ignored.
            var couponEndTime = utcNow;
            if (App.UserProfile.DiscountCoupon != null)
            {
                couponEndTime = App.UserProfile.DiscountCoupon.ExpireTime;
            }
            else if (App.UserProfile.HcRewardCoupon != null)
            {
                couponEndTime = App.UserProfile.HcRewardCoupon.ExpireTime;
            }
            // Expired coupons schedule nothing.
            if (couponEndTime > utcNow)
            {
                var couponWith1h = new GameNotification();
                couponWith1h.message = _couponRemaining1h.GetLocalized();
                couponWith1h.fireUTCDate = couponEndTime.AddHours(-1);
                couponWith1h.analyticsId = string.Format("{0}{1}", "Coupon1h", couponEndTime.DayOfWeek.ToString());
                // One hour before expiry, kept only if still ahead.
                if (couponWith1h.fireUTCDate > utcNow) { schedule.Add(couponWith1h); }

                couponWith1h = new GameNotification();
                couponWith1h.message = _couponRemaining3d.GetLocalized();
                // Three days before expiry; a coupon ending in two days keeps only the one-hour
                // notice.
                couponWith1h.fireUTCDate = couponEndTime.AddDays(-3);
                couponWith1h.analyticsId = string.Format("{0}{1}", "Coupon3d", couponEndTime.DayOfWeek.ToString());
                if (couponWith1h.fireUTCDate > utcNow) { schedule.Add(couponWith1h); }
            }
        }


        // Piggy Banks
        var piggyTimeLeft = App.PiggyBankManager.TimeLeftToExpire();
        // Null when the piggy bank manager has no current bank.
        if (piggyTimeLeft != null)
        {
            // Turns the remaining time into an absolute UTC end.
            var piggyExpirationEnd = utcNow.Add(piggyTimeLeft.Value);

            // E.g. 30 h left gives the one-day notice in 6 h and the two-hour notice in 28 h; 90
            // minutes left gives neither.
            if (piggyTimeLeft >= System.TimeSpan.FromDays(1))
            {
                var piggyBankExpiringMessage = new GameNotification();
                piggyBankExpiringMessage.message = _piggyBankExpiring1DayLeft.GetLocalized();
                piggyBankExpiringMessage.fireUTCDate = piggyExpirationEnd.AddDays(-1);
                piggyBankExpiringMessage.analyticsId = string.Format("{0}{1}", "Piggy1d", piggyExpirationEnd.DayOfWeek.ToString());
                if (piggyBankExpiringMessage.fireUTCDate > utcNow)
                {
                    schedule.Add(piggyBankExpiringMessage);
                }
            }

            if (piggyTimeLeft >= System.TimeSpan.FromHours(2))
            {
                var piggyBankExpiring2Hours = new GameNotification();
                piggyBankExpiring2Hours.message = _piggyBankExpiring2Hours.GetLocalized();
                piggyBankExpiring2Hours.fireUTCDate = piggyExpirationEnd.AddHours(-2);
                piggyBankExpiring2Hours.analyticsId = string.Format("{0}{1}", "Piggy2h", piggyExpirationEnd.DayOfWeek.ToString());
                if (piggyBankExpiring2Hours.fireUTCDate > utcNow)
                {
                    schedule.Add(piggyBankExpiring2Hours);
                }
            }
        }

        // Returns the list just built; nothing is kept for the next call.
        return schedule.AsEnumerable();
    }

    /// <summary>
    /// For Testing purposes
    /// </summary>
    [ContextMenu("Simulate Pause")]
    private void RegisterNotifications()
    {
        // Runs the scheduler from the inspector's context menu and discards the result.
        Scheduler();
    }
}
