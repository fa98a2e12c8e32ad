/*
 * Runs the game client against the in-process server and checks each progression job end to end,
 * from missions, check-in and tournaments to the league reset, level and rank windows, the
 * advisor, notifications, rating, achievements and an online match. Each test first calls Launch,
 * or builds a match, which creates the GameFixture. The fixture hands the server and the player's
 * server record to a callback before the client syncs, and both are kept in fields. Asserts can
 * then compare what the server paid with App.UserProfile. UI components are made with Create,
 * their serialized fields are set by reflection, and Realtime waits until a condition holds.
 */
using System;
using System.IO;
using System.Linq;
using Server;
using Server.State;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  // Progression, missions, tournaments and content from the program's start: the server stand-in in-process, a
  // returning launch synced with it (App as the host builds it), then each job's classes driven as its screen drives them.
  public class JobsProgressionTests : IDisposable
  {
    /// <summary>
    /// Set by Launch or by the match fixture. Dispose needs one of them to have run first.
    /// </summary>
    private GameFixture _game;
    private ServerStandIn _server;
    /// <summary>
    /// The launching player's record on the server. Tests change it to set up state and read it to
    /// check what the server paid.
    /// </summary>
    private UserRecord _user;

    public void Dispose()
    {
      _game.Dispose();
    }

    /// <summary>A returning player with the given battles, synced with the server stand-in.</summary>
    private void Launch(int battles, Action<UserRecord> prepare = null)
    {
      // The callback runs before the sync, so any change it makes to the record is what the client
      // receives.
      _game = new GameFixture((server, user) =>
      {
        _server = server;
        _user = user;
        user.TotalBattles = battles;
        if (prepare != null) prepare(user);
      });
      // The sync must succeed, or every later check would read a profile the server never sent.
      Assert.True(_game.Sync());
    }

    /// <summary>A tournament progress bar with its tick prefab (a UI object with its flag child).</summary>
    internal static DynamicTournamentProgress ProgressBar()
    {
      var tick = new GameObject("tick", typeof(RectTransform));
      new GameObject("flag", typeof(RectTransform)).transform.SetParent(tick.transform);
      return Create<DynamicTournamentProgress>(d => SetField(d, "_tickObject", tick));
    }

    [Fact]
    public void DailyMissionRewardIsClaimedFromTheMissionsPoll()
    {
      Launch(3);
      // Waits until the missions poll has brought daily missions into the client.
      Assert.True(Realtime(() => App.MissionsManager.DailyMissions != null));
      var mission = _user.DailyMissions.First(m => m.MissionId == "d1550000-0000-4000-8000-000000000001");
      // Setting progress to the target on the server record makes the mission claimable on the
      // next request.
      mission.Progress = mission.TargetValue;

      App.MissionsManager.CollectDailyMissionReward(UniqueId.Parse(mission.MissionId));

      // The profile updates when the server's reply arrives, so the test waits. 5 is the mission's
      // reward, counted from zero diamonds.
      Assert.True(Realtime(() => App.UserProfile.HardCurrency == 5));
      Assert.True(mission.RewardCollected);
      Assert.Equal(5, _user.HardCurrency);
    }

    [Fact]
    public void CheckInRewardOfTheDayIsShownAndApplied()
    {
      Launch(6);
      // The window's cell template comes from a new CheckInRewardCell, and the manager is given
      // this window to fill once its fetch returns.
      var window = Create<CheckInRewardsWindow>(w => SetField(w, "_baseCheckinCell", Create<CheckInRewardCell>().gameObject));
      var manager = Create<CheckInRewardsManager>(m => SetField(m, "_window", window));
      Assert.True(Realtime(() => window.CheckInReward != null));
      Assert.True(Field<GameObject>(manager, "_openButton").activeSelf);
      // Seven cells are laid out, one for each check-in day.
      Assert.Equal(7, Field<Transform>(window, "_checkinParent").childCount);

      // Applying day 1's reward credits 100 soft currency on both sides and clears the pending
      // reward.
      window.ApplyReward();

      Assert.Equal(100, App.UserProfile.SoftCurrency);
      Assert.Equal(_user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Null(window.CheckInReward);
    }

    [Fact]
    public void CheckInCrateIsOpenedAndItsChestCreditedAsTheServerPaidIt()
    {
      // With two check-ins already collected, today's becomes the third.
      Launch(6, u => u.CheckInsCollected = 2);
      var screens = RewardScreens();
      var window = Create<CheckInRewardsWindow>(w =>
      {
        SetField(w, "_baseCheckinCell", Create<CheckInRewardCell>().gameObject);
        SetField(w, "_screenManager", screens);
      });
      Create<CheckInRewardsManager>(m => SetField(m, "_window", window));
      Assert.True(Realtime(() => window.CheckInReward != null));

      // Day 3 is a bronze crate, a common chest (50-100 soft) the server opens at the claim.
      window.ApplyReward();
      // Opens the one chest from the pop-up. The server chose the amount, so only its range and
      // agreement between client and server are checked.
      _game.OpenChests(screens.CheckInClaimRewardPopUp, 1);
      Assert.InRange(_user.SoftCurrency, 50, 100);
      Assert.Equal(_user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Equal(_user.HardCurrency, App.UserProfile.HardCurrency);
    }

    [Fact]
    public void HolidayBigRewardIsCollectedOnceEnoughCheckIns()
    {
      // Two holiday check-ins, the last dated yesterday, so today counts as a new day and dayIndex
      // is 2.
      Launch(6, u => { u.XmasCheckIns = 2; u.XmasLastDate = DateTime.UtcNow.AddDays(-1); });
      var screens = RewardScreens();
      var window = Create<XmasEventWindow>(w =>
      {
        SetField(w, "_baseDailyCell", Create<XmasEventCell>().gameObject);
        SetField(w, "_baseBigRewardCell", Create<XmasEventCell>().gameObject);
      });
      var manager = Create<XmasEventManager>(m => SetField(m, "_window", window));
      Assert.True(Realtime(() => window.Data != null));
      Assert.Equal(2, window.Data.dayIndex);

      // Big reward "0" needs the third check-in, which the window's fetch has just counted.
      manager.CollectBigReward();

      Assert.True(Realtime(() => window.Data.collectedRewards.Contains("0")));
      Assert.Equal(new[] { "0" }, _user.XmasCollected);
      // The claim opens today's bronze crate and the big reward's gold crate; the pop-up credits both.
      _game.OpenChests(screens.XmasClaimRewardPopUp, 2);
      Assert.Equal(_user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Equal(_user.HardCurrency, App.UserProfile.HardCurrency);
    }

    [Fact]
    public void TournamentIsEnteredPlayedAndItsRewardCollected()
    {
      Launch(6);
      var cup = UniqueId.Parse("70c40000-0000-4000-8000-000000000001");
      var panel = Create<TournamentPanel>(p =>
      {
        SetField(p, "_cardItem", Create<PowerUpCardRewardItem>().gameObject);
        SetField(p, "_wins", ProgressBar());
        SetField(p, "_loses", ProgressBar());
        Keys(p);
      });
      // Tournaments are fetched explicitly, and the panel reads them from the profile once they
      // arrive.
      App.UpdateTournaments();
      Assert.True(Realtime(() => App.UserProfile.Tournaments != null));
      // With today's free entry unused, the panel starts in CanEnter.
      panel.Setup(cup);
      Assert.Equal(TournamentPanel.TournamentState.CanEnter, Field<TournamentPanel.TournamentState>(panel, "_state"));

      // The press enters through the server, and the state changes only when the reply arrives.
      panel.ButtonPressed();
      Assert.True(Realtime(() => Field<TournamentPanel.TournamentState>(panel, "_state") == TournamentPanel.TournamentState.InTournament));
      // Five wins on the server end the run. The refreshed list carries pendingAcknowledgeEnd,
      // which Refresh turns into RewardCollect.
      for (int i = 0; i < 5; i++) Server.Handlers.TournamentHandler.MatchEnded(_server.State, _user, "70c40000-0000-4000-8000-000000000001", true);
      App.UpdateTournaments();
      Assert.True(Realtime(() => App.UserProfile.Tournaments.tournaments[0].pendingAcknowledgeEnd));
      panel.Refresh();
      Assert.Equal(TournamentPanel.TournamentState.RewardCollect, Field<TournamentPanel.TournamentState>(panel, "_state"));

      // The second press collects 500 soft currency and the cup's medal on both sides.
      panel.ButtonPressed();
      Assert.True(Realtime(() => App.UserProfile.SoftCurrency == 500));
      Assert.Contains(App.UserProfile.Medals, m => m != null && m.UniqueId == App.Tournaments.Get(cup).Medal.UniqueId);
      Assert.Equal(500, _user.SoftCurrency);
    }

    [Fact]
    public void TournamentEntryWithTooFewDiamondsOffersTheDiamondPackAndChargesNothing()
    {
      const string cup = "70c40000-0000-4000-8000-000000000001";
      // Today's free entry is used: the next costs 10 diamonds, and the player has none.
      Launch(6, u => u.Tournaments[cup] = new TournamentRecord { TournamentId = cup, LastFreeTournamentPlayedDate = DateTime.UtcNow });
      // The pop-up gets three store items; the diamond pack is expected at index 1.
      var popUp = Create<AlertPopupWindow>(p => SetField(p, "_storeListItems", Enumerable.Range(0, 3).Select(i => Create<StoreListItem>()).ToArray()));
      var panel = Create<TournamentPanel>(p =>
      {
        SetField(p, "_currecyPopUp", popUp);
        SetField(p, "_wins", ProgressBar());
        SetField(p, "_loses", ProgressBar());
        Keys(p);
      });
      int failed = 0;
      // Counts how often the panel reports an entry the player cannot afford.
      Field<UnityEngine.Events.UnityEvent>(panel, "_purchaseFail").AddListener(() => failed++);
      App.UpdateTournaments();
      Assert.True(Realtime(() => App.UserProfile.Tournaments != null));
      panel.Setup(UniqueId.Parse(cup));

      panel.ButtonPressed();
      // The press with zero diamonds raises _purchaseFail once and fills the pop-up with the
      // diamond pack. It sends no entry, so neither side is charged and the player is not entered.
      Assert.Equal(1, failed);
      Assert.Equal("ba6c0000-0000-4000-8000-000000000011", Field<StoreListItem[]>(popUp, "_storeListItems")[1].Item.Data.UniqueId.ToString());
      Assert.Equal(0, App.UserProfile.HardCurrency);
      Assert.Equal(0, _user.HardCurrency);
      Assert.False(_user.Tournaments[cup].IsInTournament);
    }

    [Fact]
    public void LeagueResetResyncsAndReportsLastWeeksPlaceAndPrizes()
    {
      // The server's clock stands still while the game launches, so the week ends only afterwards.
      DateTime start = DateTime.UtcNow;
      // The clock is held at start during Launch so the reset, one second away, cannot fire during
      // the sync. It is released right after.
      Launch(6, u => { _server.State.Clock = () => start; u.LeagueScore = 80; u.NextLeagueReset = start.AddSeconds(1); });
      _server.State.Clock = () => DateTime.UtcNow;
      // The connecting overlay closes two frames after the sync; a resync asked before is ignored.
      Engine.RunRealtime(0.5f);
      var popUp = Create<LeagueResetPopUp>(Keys);
      var missions = new GameObject("MissionsWindow");
      // The missions window object is inactive, so its component's Awake does not run.
      missions.SetActive(false);
      Create<LeagueController>(c =>
      {
        SetField(c, "_leagueResetPopUp", popUp);
        SetField(c, "_missionsWindow", missions.AddComponent<MissionsWindow>());
      });

      // The reset time passes: the controller resyncs, the server closes the week (1st of 1, 80 points),
      // and the report asks for last week's place.
      Assert.True(Realtime(() => Field<Text>(popUp, "_diamondsPrize").text == "50"));
      Assert.Equal("Weekly Gold Medal", Field<Text>(popUp, "_tournamentMedalTitle").text);
      Assert.EndsWith(App.Leagues[1].DisplayLabel, Field<Text>(popUp, "_newLeagueTitle").text);
      Assert.Equal(50, App.UserProfile.HardCurrency);
      // Both reset flags on the profile end cleared after the report.
      Assert.True(Realtime(() => !App.UserProfile.NewLeagueStarted && !App.UserProfile.LeagueChanged));

      // A place no tier pays shows the tiers that could have been won.
      popUp.Setup(60, 5);
      Assert.False(Field<GameObject>(popUp, "_rewards").activeSelf);
      Assert.Equal("2-3", Field<Text>(popUp, "_tournamentMedalSilverRange").text);
      Assert.Equal("20", Field<Text>(popUp, "_hcTier2Prize").text);
    }

    [Fact]
    public void BattleStatsRankAndLevelUpShowTheirWindowsInTurnAndMedalsGate()
    {
      // Two battles and no score, so one more battle reaches level 2 and 500 points reach Private.
      Launch(2);
      var rankUp = Create<RankUpWindow>(w => SetField(w, "_content", Inactive("content")));
      var results = Create<BattleResultsWindow>(w =>
      {
        SetField(w, "_rankUpWindow", rankUp);
        SetField(w, "_rewardLevelUp", Inactive("levelUp"));
        Keys(w);
      });
      var levelUpReward = Create<LevelUpReward>(r => { SetField(r, "_battleResultsWindow", results); SetField(r, "_level", true); });
      // As the battle's HUD wires them, then the battle's end stores the new stats.
      App.UserProfile.PlayerLevelChanged += results.LeveledUp;
      App.UserProfile.RankChanged += results.RankedUp;
      int hard = App.UserProfile.HardCurrency;
      var stats = App.UserProfile.Stats;
      stats.Battles++;
      stats.Score = 500;
      // Reassigning Stats raises PlayerLevelChanged and RankChanged; changing the copy alone does
      // not reach the profile.
      App.UserProfile.Stats = stats;
      results.StartToCountLevelSlider();

      Assert.True(Realtime(() => Field<GameObject>(results, "_rewardLevelUp").activeSelf));
      // Both rewards are credited together, 5 for level 2 and 10 for Private, while the rank
      // window waits its turn.
      Assert.Equal(hard + 5 + 10, App.UserProfile.HardCurrency);
      Assert.False(Field<GameObject>(rankUp, "_content").activeSelf);
      // Finishing the level-up reward lets the waiting rank-up window show.
      levelUpReward.Finish();
      Assert.True(Realtime(() => Field<GameObject>(rankUp, "_content").activeSelf));
      Assert.Equal("Private", Field<Text>(rankUp, "_newRankName").text);
      Assert.Equal("+ 10", Field<Text>(rankUp, "_hardCurrencyReward").text);

      // A medal is added once; owning silver meets a bronze requirement (a parent of bronze), not a gold one.
      var gold = App.Medals.Find(m => m.Title == "Weekly Gold Medal");
      var silver = App.Medals.Find(m => m.Title == "Weekly Silver Medal");
      var bronze = App.Medals.Find(m => m.Title == "Weekly Bronze Medal");
      Assert.True(App.UserProfile.AddMedal(silver.UniqueId));
      // AddMedal returns false for a medal the player already owns.
      Assert.False(App.UserProfile.AddMedal(silver.UniqueId));
      Assert.True(App.UserProfile.HasMedalRequirements(new System.Collections.Generic.List<MedalData> { bronze }));
      // A bronze requirement is met by the silver, but a gold requirement is not.
      Assert.False(App.UserProfile.HasMedalRequirements(new System.Collections.Generic.List<MedalData> { bronze, gold }));
    }

    [Fact]
    public void AdvisorWaitsForABattleThenSuggestsWhatThePlayerCanAfford()
    {
      // 5000 soft currency makes an upgrade affordable.
      Launch(6, u => u.SoftCurrency = 5000);
      var tankWindow = Inactive("tankAdvise").AddComponent<AdvisePopupUnityObjectWindow>();
      var upgradeWindow = Inactive("upgradeAdvise").AddComponent<AdvisePopupUpgradeWindow>();
      var accepted = new AdviseUpgrade();
      TankData.Item.BuyablePartUpgrade opened = null;
      accepted.AddListener(u => opened = u);
      // The upgrade window's accept event passes the advised upgrade to opened.
      SetField(upgradeWindow, "_adviseEvent", new AdvisePopupUpgradeWindow.EventUpgradeWrapper { Type = AdviseType.UpgradeBuy, Event = accepted });
      var manager = Create<ImprovementsAdvisorManager>(m => SetField(m, "_beforeBattleWindows", new System.Collections.Generic.List<ImprovementsAdvisorManager.PopupWrapper>
      {
        new ImprovementsAdvisorManager.PopupWrapper { Type = AdviseType.NewTank, Window = tankWindow },
        new ImprovementsAdvisorManager.PopupWrapper { Type = AdviseType.UpgradeBuy, Window = upgradeWindow }
      }));

      // A new player's counter waits one battle.
      Assert.False(manager.AdviseBeforeBattle());
      // Injecting battle stats counts the battle the counter waits for. The first advice is a
      // level 1 upgrade and no tank.
      TankAdvisor.InjectBattleStats();
      Assert.True(manager.AdviseBeforeBattle());
      var first = Field<TankData.Item.BuyablePartUpgrade>(upgradeWindow, "_advised");
      Assert.Equal(1, first.Level);
      Assert.Null(Field<UnityEngine.Object>(tankWindow, "_advised"));

      // The same upgrade is not offered twice in a row; accepting restarts the wait.
      Assert.True(manager.AdviseBeforeBattle());
      Assert.NotEqual(first.PartName, Field<TankData.Item.BuyablePartUpgrade>(upgradeWindow, "_advised").PartName);
      upgradeWindow.AcceptAdvise();
      // Accepting hands the advised upgrade itself to the listener and restarts the wait, so the
      // next call advises nothing.
      Assert.Same(Field<TankData.Item.BuyablePartUpgrade>(upgradeWindow, "_advised"), opened);
      Assert.False(manager.AdviseBeforeBattle());
    }

    [Fact]
    public void GoingToTheBackgroundSchedulesTheProfilesNotifications()
    {
      // Energy below full with a recharge due gives the full-energy notifications a time.
      Launch(6, u => { u.Energy = 10; u.NextEnergy = DateTime.UtcNow.AddMinutes(5); });
      Assert.False(App.UserProfile.IsEnergyFull);

      // Pausing stores the schedule in PlayerPrefs as a JSON array, read here into a map from
      // analyticsId to fire date.
      Engine.SetApplicationPaused(true);

      var schedule = ((SimpleJson.JsonArray)SimpleJson.SimpleJson.DeserializeObject(PlayerPrefs.GetString("BRIBEVEL.Notifications.Schedule", "[]")))
        .Cast<SimpleJson.JsonObject>().ToDictionary(n => (string)n["analyticsId"], n => DateTime.Parse((string)n["fireUTCDate"], null, System.Globalization.DateTimeStyles.RoundtripKind));
      DateTime full = App.UserProfile.FullRechargeEnergyTime;
      Assert.Equal(full, schedule["FullEnergyAtFull"]);
      Assert.Equal(full.AddHours(12), schedule["FullEnergyTwelveHoursAfter"]);
      // The league reminder fires four hours before the reset that follows the profile's next
      // reset by one week.
      Assert.Equal(App.UserProfile.NextLeagueReset.AddHours(-4).AddDays(7), schedule["LeagueFourHoursForResetNextWeek"].ToUniversalTime());
      // Only the day and the hour of the Friday reminder are checked.
      Assert.Equal(DayOfWeek.Friday, schedule["LeagueFriday20h0"].DayOfWeek);
      Assert.Equal(20, schedule["LeagueFriday20h0"].Hour);
      Assert.True(schedule.ContainsKey("Retention30"));

      // Back in the foreground the schedule is cancelled.
      Engine.SetApplicationPaused(false);
      // Resuming empties the stored schedule.
      Assert.Equal("[]", PlayerPrefs.GetString("BRIBEVEL.Notifications.Schedule", "[]"));
    }

    [Fact]
    public void CrossRewardWaitsTwoBattlesAndADebtShowsItsPopUpOnce()
    {
      // Negative soft currency gives the profile a debt.
      Launch(6, u => u.SoftCurrency = -50);
      // The test writes an empty crossreward file before the menus load, and the reward that
      // follows depends on it.
      File.WriteAllText(Path.Combine(Application.persistentDataPath, "crossreward"), string.Empty);
      var notifications = Create<NotificationsController>();
      var events = Create<GameEventsController>(c =>
      {
        SetField(c, "_notificationsController", notifications);
        var key = ScriptableObject.CreateInstance<BRIBEVEL.Modules.LocalizationKey>();
        key.Translations = new System.Collections.Generic.List<BRIBEVEL.Modules.LocalizationKey.LanguageValuePair>
        {
          new BRIBEVEL.Modules.LocalizationKey.LanguageValuePair { Language = "en", Text = "Cross reward!" }
        };
        SetField(c, "_gameEvents", new System.Collections.Generic.List<GameEventsController.GameEvent>
        {
          new GameEventsController.GameEvent { gameEvent = GameEventsController.GameEvents.SniperCrossReward, key = key }
        });
      });
      var manager = Create<CrossRewardManager>();
      // DontDestroyOnLoad keeps these controllers through the scene loads that GotoMenus starts.
      foreach (var component in new Component[] { notifications, events, manager }) UnityEngine.Object.DontDestroyOnLoad(component.gameObject);
      Engine.RunRealtime(0.1f);

      // The first menus load with a reward sets the target two battles ahead.
      App.GotoMenus();
      Assert.True(Realtime(() => PlayerPrefs.HasKey("kCrossRewardBattleTarget")));
      // With 6 battles the target is 6+2 = 8.
      Assert.Equal(8, PlayerPrefs.GetInt("kCrossRewardBattleTarget"));
      var stats = App.UserProfile.Stats;
      stats.Battles += 2;
      App.UserProfile.Stats = stats;
      // After two more battles the target is met: the key is removed, the reward is marked given,
      // and a notification with the localized text is posted.
      App.GotoMenus();
      Assert.True(Realtime(() => !PlayerPrefs.HasKey("kCrossRewardBattleTarget")));
      Assert.Equal(1, PlayerPrefs.GetInt("CrossReward.Given"));
      Assert.Contains(Field<System.Collections.IList>(notifications, "_notifications").Cast<object>(), n => (string)n.GetType().GetField("message").GetValue(n) == "Cross reward!");

      // Soft currency below zero: the debt pop-up goes over the base screen once.
      Assert.True(App.UserProfile.HasDebt);
      // A screen manager with one base screen, so a shown pop-up brings the count to 2.
      var screens = Create<GameScreen.ScreenManager>();
      screens.ShowScreen(Create<GameScreen.UIScreen>());
      var popUp = Create<DebtPopUpWindow>();
      var debt = Create<DebtController>(d => { SetField(d, "_screenManager", screens); SetField(d, "_debtPopup", popUp); });
      debt.Check();
      Assert.Equal(2, screens.Screens.Count());
      // A second Check adds nothing, so the pop-up is shown only once.
      debt.Check();
      Assert.Equal(2, screens.Screens.Count());
    }

    [Fact]
    public void RatingIsAskedAtABattleMilestoneAndFiveStarsOpenTheStorePage()
    {
      Launch(5);
      var popUp = Create<RatingPopUpScreen>(r =>
      {
        SetField(r, "_stars", Enumerable.Range(0, 5).Select(i => new GameObject("star", typeof(RectTransform)).AddComponent<Image>()).ToArray());
        Keys(r);
      });
      var screens = Create<GameScreen.ScreenManager>(s => SetField(s, "_ratingPopup", popUp));
      screens.ShowScreen(Create<GameScreen.UIScreen>());

      // 4 battles is no milestone, but 5 is, and the pop-up opens over the base screen. Once
      // asked, 5 no longer qualifies.
      Assert.False(AppRater.AskForRating(4));
      Assert.True(AppRater.AskForRating(5));
      Assert.True(Realtime(() => screens.Screens.Count() == 2));
      Assert.False(AppRater.ShouldAskForRating(5));
      // Five stars and then OK mark the player as accepting and open the store page. Later
      // milestones, such as 30, no longer ask.
      popUp.ChooseRating(5);
      popUp.PressedOk();

      Assert.True(Realtime(() => AppRater.AcceptedToRate));
      Assert.Contains("market://details?id=com.example.battletanksbeta", Application.OpenedUrls);
      Assert.False(AppRater.ShouldAskForRating(30));
    }

    [Fact]
    public void EachRankReachedUnlocksItsGooglePlayAchievement()
    {
      // The main scene's AchievementManager reports the ranks reached at the sync; a rank-up reports the new one.
      DateTime since = DateTime.UtcNow;
      Launch(6);
      Assert.True(Realtime(() => Achieved(since).Contains("achievement.rank.recruit")));
      Assert.DoesNotContain("achievement.rank.private", Achieved(since));
      var stats = App.UserProfile.Stats;
      // Reassigning Stats with 500 points reports private, while corporal stays unreported.
      stats.Score = 500;
      App.UserProfile.Stats = stats;
      Assert.Contains("achievement.rank.private", Achieved(since));
      Assert.DoesNotContain("achievement.rank.corporal", Achieved(since));
    }

    [Fact]
    public void OnlineMatchRanksAndLevelsUpOnTheServerAsInTheGameAndOpensALevel2Mode()
    {
      // Two battles and 420 points: one match scoring 80 reaches level 2 (3 battles, +5) and Private (500, +10). The
      // program's own user plays on the room server the program runs (JobsPowerUpTests' match).
      const string clan = "c1a40000-0000-4000-8000-00000000cccc", freeForAll = "30de0000-0000-4000-8000-000000000002";
      // The match fixture starts a room match with the user at 2 battles and 420 points, in the
      // clan.
      var match = new JobsPowerUpTests.Match((server, user) => { _server = server; _user = user; user.TotalBattles = 2; user.TotalScore = 420; user.ClanId = clan; });
      _game = match.Game;
      int hard = App.UserProfile.HardCurrency;
      var me = match.ServerTank;
      // Scoring 80 and then setting the game time to 0.5 ends the match. The test waits for the
      // server to count the battle.
      App.NetworkManager.UpdatePlayerServerTeamScore(me, 80);
      Utils.FindTypeTag<GameStatus>().GameTime = 0.5f;
      Assert.True(Realtime(() => _user.TotalBattles == 3, 20f));
      // Both network sides are shut down before the relaunch.
      match.Client.Shutdown();
      UnityEngine.Networking.NetworkServer.Shutdown();

      // The room program is in battle and resyncs no more; the player's next launch (as the host starts it) syncs and
      // shows the server's values: the rank and level the game reaches, each reward paid once, the tank full (the
      // match's 5 charged first, as the game charges it at the start).
      Host.MainScene.Build(new Host.HostOptions { DataFolder = _game.Folder, GateUrl = _server.GateUrl }, null);
      bool synced = false;
      // Subscribed before running, so the sync's completion is seen.
      App.ServerSyncDone += () => synced = true;
      Assert.True(_game.Run(() => synced));
      Assert.Equal("4a4c0000-0000-4000-8000-000000000002", _user.RankId);
      Assert.Equal("1e7e0000-0000-4000-8000-000000000002", _user.LevelId);
      Assert.Equal(new UniqueId(_user.RankId), App.UserProfile.Rank.UniqueId);
      Assert.Equal(new UniqueId(_user.LevelId), App.UserProfile.PlayerLevel.UniqueId);
      // The starting diamonds plus 10 for Private, 5 for level 2 and the match's packs, each paid
      // once.
      Assert.Equal(hard + 10 + 5 + me.nHardPacks, _user.HardCurrency);
      Assert.Equal(_user.HardCurrency, App.UserProfile.HardCurrency);
      Assert.Equal(App.UserProfile.MaxEnergy, _user.Energy);
      Assert.Equal(_user.Energy, App.UserProfile.Energy);

      // Free for all opens at level 2: the party's matchmaking answers the room.
      SimpleJson.JsonObject update = null;
      App.PartyUpdated += json => update = json;
      // The party asks for free for all in the clan, a mode level 2 unlocks. The party update
      // carries the party that matchmaking uses.
      var created = App.CreateFriendlyBattleParty(new UniqueId(clan), new UniqueId(freeForAll), UniqueId.Empty);
      Assert.True(_game.Run(() => created.IsFinished && update != null, 20f));
      var room = App.FindPartyMatch(FriendlyBattleParty.DeserializeParty(update).party, new UniqueId(clan));
      Assert.True(_game.Run(() => room.IsFinished, 20f));
      // The room found is the one the server's options name, in the chosen mode.
      Assert.Equal(Field<ServerOptions>(_server, "_options").RoomPort, room.Result.Port);
      Assert.Equal(new UniqueId(freeForAll), room.Result.ModeId);
    }

    /// <summary>The Google Play achievements completed by reports since the given time (the stand-in keeps them per process).</summary>
    private static string[] Achieved(DateTime since)
    {
      string[] ids = null;
      // Keeps only the achievements that are completed and were reported at or after since.
      GooglePlayGames.PlayGamesPlatform.Instance.LoadAchievements(a => ids = a.Where(x => x.completed && x.lastReportedDate >= since).Select(x => x.id).ToArray());
      return ids;
    }
  }
}
