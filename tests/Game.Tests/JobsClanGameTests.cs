/*
 * Drives the game's clan windows and App calls against the server state inside a GameFixture.
 * Launch builds the fixture, records the server and the player's UserRecord, and syncs. Each test
 * then seeds clans, users and wars directly in _server.State and works the windows the way their
 * buttons would. Results are checked on both sides, in the server records and in App.UserProfile,
 * by running the game until a condition holds. The later rule tests call single methods, some on
 * an offline first launch, with private members reached by reflection. Each test sets _game
 * through Launch or StartOffline, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Server;
using Server.Handlers;
using Server.State;
using UnityEngine;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  // The party, clans, clan wars, chat, leaderboards and mailbox through the game: a returning launch synced with the
  // server stand-in (App as the host builds it), then each job's windows and App calls driven as the player drives them.
  public class JobsClanGameTests : IDisposable
  {
    /// <summary>
    /// Assigned by Launch or StartOffline and released in Dispose.
    /// </summary>
    private GameFixture _game;
    /// <summary>
    /// Filled by the callback that Launch hands to GameFixture, so it is set before Launch's
    /// prepare runs.
    /// </summary>
    private ServerStandIn _server;
    private UserRecord _user;

    public void Dispose()
    {
      _game.Dispose();
    }

    /// <summary>
    /// The setup callback records the server and player and gives the player 20 battles before the
    /// optional prepare runs. The game's sync must then succeed. Because _server is already set,
    /// prepare may create other users.
    /// </summary>
    private void Launch(Action<UserRecord> prepare = null)
    {
      _game = new GameFixture((server, user) =>
      {
        _server = server;
        _user = user;
        user.TotalBattles = 20;
        if (prepare != null) prepare(user);
      });
      Assert.True(_game.Sync());
    }

    private UserRecord OtherUser()
    {
      return _server.State.CreateUser();
    }

    /// <summary>
    /// Finds a server clan by name; Single throws when no clan or more than one clan carries it.
    /// </summary>
    private ClanRecord ServerClan(string name)
    {
      return _server.State.Clans.All.Values.Single(c => c.Name == name);
    }

    /// <summary>A clan made on the server for the given owner, with the badge and rank the game knows.</summary>
    private ClanRecord ServerClan(UserRecord owner, string name, int clanType)
    {
      var clan = new ClanRecord
      {
        Id = _server.State.NewId(), Name = name, ClanType = clanType, OwnerId = owner.Id, Medals = 100,
        Pattern = App.ClanBadgePatterns[0].UniqueId.ToString(), Background = App.ClanBadgeBackgrounds[0].UniqueId.ToString(),
        MinimumRank = App.UserProfileData.Ranks[0].UniqueId.ToString()
      };
      // The clan starts with 100 medals; tests that rank clans overwrite Medals afterwards.
      _server.State.Clans.All[clan.Id] = clan;
      // The owner joins at OwnerLevel; tests add other members at levels such as 1 or 3.
      _server.State.Clans.Join(clan, owner, ClanRecord.OwnerLevel);
      return clan;
    }

    private T Wait<T>(Framework.Task<T> task)
    {
      // Runs the game until the task finishes, then fails the test on a timeout or a faulted task
      // before Result is read.
      Assert.True(_game.Run(() => task.IsFinished));
      Assert.False(task.IsFaulted);
      return task.Result;
    }

    private void Wait(Framework.Task task)
    {
      Assert.True(_game.Run(() => task.IsFinished));
      Assert.False(task.IsFaulted);
    }

    [Fact]
    public void CreateLegionCreatesTheClanThenEditsItsBadgeAndDescription()
    {
      Launch();
      // The name is typed into the field directly; after IncrementType the saved clan has ClanType
      // 1.
      var window = Create<CreateLegion>();
      Field<UnityEngine.UI.InputField>(window, "_legionName").text = "Iron Wolves";
      window.IncrementType();

      window.SaveClan();

      // SaveClan creates the clan on the server; once the answer arrives, the game's PlayerClan
      // must match the server's name, owner and id.
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      var clan = ServerClan("Iron Wolves");
      Assert.Equal(1, clan.ClanType);
      Assert.Equal(_user.Id, clan.OwnerId);
      Assert.Equal("Iron Wolves", App.UserProfile.PlayerClan.Clan.name);
      Assert.Equal(clan.Id, App.UserProfile.PlayerClan.Clan.publicId.ToString());

      // Edit: a new badge picked in EditClanBadge and a new description.
      window.gameObject.SetActive(false);
      window.gameObject.SetActive(true);
      var badge = Field<EditClanBadge>(window, "_editClanBadge");
      badge.BackgroundChanged(App.ClanBadgeBackgrounds[1]);
      badge.PatternChanged(App.ClanBadgePatterns[1]);
      // SaveBadge keeps the picked background and pattern for the SaveClan call below.
      badge.SaveBadge();
      Field<UnityEngine.UI.InputField>(window, "_descriptionText").text = "we roll";
      window.SaveClan();

      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan.description == "we roll"));
      // clan is the same server object found earlier, so its Background shows the edit.
      Assert.Equal(App.ClanBadgeBackgrounds[1].UniqueId.ToString(), clan.Background);
      Assert.Equal(App.ClanBadgePatterns[1].UniqueId, App.UserProfile.PlayerClan.Clan.pattern);
    }
  

    [Fact]
    public void SearchSuggestApplyAnswerInvitesAndLeave()
    {
      Launch();
      // Three clans of other owners: type 0 is joined at once, and type 1 takes an application or
      // an invite.
      var open = ServerClan(OtherUser(), "Open Door", 0);
      var request = ServerClan(OtherUser(), "By Request", 1);
      var inviting = ServerClan(OtherUser(), "Inviters", 1);

      // The profile window's clan search: suggestions on opening, then a search by name.
      var profile = Create<LocalUserProfileWindow>();
      profile.ShowSearchLeagionWindow();
      Func<List<ClanItem.ClanInfo>> listed = () => Field<List<ClanItem.ClanInfo>>(profile, "_searchedClanInfos");
      // The search opens with all three clans as suggestions; searching "request" then matches
      // only "By Request", so matching is by part of the name and ignores case.
      Assert.True(_game.Run(() => listed().Count == 3));
      Field<UnityEngine.UI.InputField>(profile, "_searchClanInputField").text = "request";
      profile.SearchClan();
      Assert.True(_game.Run(() => listed().Count == 1));
      Assert.Equal(request.Id, listed()[0].publicId.ToString());

      // Applying to a clan by request leaves a pending application; an invite arrives by clan.update.
      var legion = Create<LegionWindow>();
      legion.Init(new UniqueId(request.Id));
      legion.JoinClanPressed();
      // Joining a type 1 clan files an application on the server instead of adding a member.
      Assert.True(_game.Run(() => request.Applications.Contains(_user.Id)));
      inviting.Invites.Add(_user.Id);
      // The invite is added on the server and pushed to the player by clan.update.
      ClanHandler.PushUpdate(_server.Pomelo, new[] { _user.Id }, inviting.Id);
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.PendingInvites.Count == 1));
      Assert.Equal("Inviters", App.UserProfile.PlayerClan.PendingInvites[0].name);
      Assert.Equal("By Request", App.UserProfile.PlayerClan.PendingApplications.Single().name);

      // Declining the invite drops it; accepting an open clan's join makes the player a member.
      legion.Init(new UniqueId(inviting.Id));
      // Declining clears the invite both in the game and on the server.
      legion.DeclineInvitation();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.PendingInvites.Count == 0));
      Assert.Empty(inviting.Invites);
      legion.Init(new UniqueId(open.Id));
      legion.JoinClanPressed();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      Assert.Equal("Open Door", App.UserProfile.PlayerClan.Clan.name);
      // Two members: the owner and the player.
      Assert.Equal(2, open.Members.Count);

      // Leaving clears ClanId on the server record and leaves only the owner.
      profile.ConfirmLeaveClan();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan == null));
      Assert.Null(_user.ClanId);
      Assert.Single(open.Members);
    }

    [Fact]
    public void OwnerInvitesPromotesDemotesAndKicksFromTheProfileWindow()
    {
      UserRecord member = null, stranger = null;
      ClanRecord clan = null;
      Launch(user =>
      {
        // Other users are created in prepare, once _server is set but before sync.
        member = _server.State.CreateUser();
        stranger = _server.State.CreateUser();
      });
      clan = ServerClan(_user, "Steel Rain", 0);
      // The member joins at level 3, so one promotion reaches 4 and one demotion returns to 3.
      _server.State.Clans.Join(clan, member, 3);
      // The clan exists only on the server until UpdatePlayerClan fetches it.
      App.UpdatePlayerClan();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));

      var window = Create<UserProfileWindow>();
      // The viewed player's public profile is fetched and built with UserProfileData; Setup picks
      // the buttons from that player's relation to the owner's clan.
      window.Setup(Wait(App.GetPublicUserProfile(new UniqueId(member.PublicId))).Create(App.UserProfileData));
      Func<string, bool> shown = name => Field<UnityEngine.UI.Button>(window, name).gameObject.activeSelf;
      // For a member of the player's own clan, kick, promote and demote are shown, while invite
      // and view-clan are hidden.
      Assert.True(shown("_kickOut") && shown("_promote") && shown("_demote") && !shown("_invite") && !shown("_viewClan"));
      window.PromotePlayer();
      Assert.True(_game.Run(() => clan.Level(member.Id) == 4));
      window.DemotePlayer();
      Assert.True(_game.Run(() => clan.Level(member.Id) == 3));
      window.KickPlayer();
      // Kicking also bans: the member lands in Banned, and the game's member list drops to one.
      Assert.True(_game.Run(() => clan.Members.Count == 1));
      Assert.True(clan.Banned.ContainsKey(member.Id));
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan.members.Count == 1));

      window.Setup(Wait(App.GetPublicUserProfile(new UniqueId(stranger.PublicId))).Create(App.UserProfileData));
      // A player with no clan gets the invite button.
      Assert.True(shown("_invite") && !shown("_viewClan"));
      window.InvitePlayer();
      Assert.True(_game.Run(() => clan.Invites.Contains(stranger.Id)));

      // Another clan's member: the view-clan button leads to that clan.
      var rival = OtherUser();
      ServerClan(rival, "Far Shore", 0);
      window.Setup(Wait(App.GetPublicUserProfile(new UniqueId(rival.PublicId))).Create(App.UserProfileData));
      // A member of another clan gets only view-clan.
      Assert.True(shown("_viewClan") && !shown("_invite") && !shown("_kickOut"));
    }
  

    [Fact]
    public void LeaderStartsTheFriendlyBattleOnceTheMemberIsReady()
    {
      Launch();
      var clan = ServerClan(_user, "Convoy", 0);
      var mate = OtherUser();
      _server.State.Clans.Join(clan, mate, 1);
      App.UpdatePlayerClan();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      var screens = GameFixture.ScreenManager();
      Engine.AssignPlaceholders(screens);
      screens.ShowScreen(Field<GameScreen.UIScreen>(screens, "_levelScreen"));
      // _defaultPartyMap is set through the creation callback to the TeamBattleDesert play data.
      var levels = Create<LevelSelectController>(l => SetField(l, "_defaultPartyMap", Resources.Load<PlayData>("Data/PlayDatas/TeamBattleDesert")));
      bool refused = false;
      // refused records the not-all-members-ready event, which must not fire once the mate is
      // ready.
      Field<UnityEngine.Events.UnityEvent>(levels, "_notAllMembersReady").AddListener(() => refused = true);
      levels.LevelSelect(App.PlayingModes.PlayingModes.First(m => m.ModeData.UniqueId == new UniqueId("30de0000-0000-4000-8000-000000000001")));
      // InviteParty creates the party on the server; CurrentParty appears once the answer arrives.
      levels.InviteParty();
      Assert.True(_game.Run(() => App.UserProfile.CurrentParty != null));

      // The clan mate joins from the invite and readies up.
      var member = new PomeloSession(_server) { UserId = mate.Id };
      member.Call("metagame.userHandler.getUser");
      string party = App.UserProfile.CurrentParty.party.ToString();
      member.Call("metagame.battleHandler.joinParty", "partyId", party, "clanId", clan.Id);
      member.Call("metagame.battleHandler.changeStateOnParty", "partyId", party, "ready", true, "expectedEnergy", mate.Energy);
      Assert.True(_game.Run(() => App.UserProfile.CurrentParty.members.Count == 2 && App.UserProfile.CurrentParty.members[1].ready));

      SimpleJson.JsonObject start = null;
      member.Client.on("party.startBattle", json => start = json);
      // Starting must push party.startBattle to the mate and set the network manager for two party
      // members on port 7777.
      levels.StartBattle();
      Assert.False(refused);
      Assert.True(_game.Run(() => start != null && App.NetworkManager.PartyMembers == 2));
      Assert.Equal(7777, App.NetworkManager.networkPort);
    }

    /// <summary>The player owns a clan; an opponent clan waits for a war.</summary>
    private ClanRecord LaunchInClan(out ClanRecord opponent)
    {
      Launch();
      var clan = ServerClan(_user, "Alpha", 0);
      opponent = ServerClan(OtherUser(), "Bravo", 0);
      // Marked as taking part before the player opts in; the later opponentId check shows the war
      // pairs with this clan.
      opponent.ParticipatingInWar = true;
      App.UpdatePlayerClan();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      return clan;
    }

    [Fact]
    public void ClanWarOptInScoreBarRewardsAndHistory()
    {
      ClanRecord opponent;
      var clan = LaunchInClan(out opponent);

      // The join pop-up's button opts the clan in on the server and sets App.ClanWarParticipation.
      Create<ClanWarJoinPopUp>().PressedJoin();
      Assert.True(_game.Run(() => App.ClanWarParticipation));
      Assert.True(clan.ParticipatingInWar);

      var controller = Create<ClanWarController>();
      // The controller loads the war and one contributions entry per clan.
      Assert.True(_game.Run(() => App.ClanWar != null && App.ClanWarContributionsDict.Count == 2));
      Assert.Equal(opponent.Id, App.ClanWar.opponentId.ToString());

      // Our side scores 3000 with two sync battle wins (+5 % each), theirs 1000.
      var war = _server.State.Clans.Wars.Single();
      // Contributions go through the server state; both sync battle wins are set on the player's
      // side of the war.
      _server.State.Clans.Contribute(_server.State, _user, 3000);
      _server.State.Clans.Contribute(_server.State, _server.State.Users[opponent.OwnerId], 1000);
      war.SyncBattleWins[war.Side(clan.Id)] = 2;
      // UpdateClanWar refetches; the wait lasts until the raw score and one contribution arrive.
      controller.UpdateClanWar();
      var id = new UniqueId(clan.Id);
      Assert.True(_game.Run(() => App.ClanWar.clanScore == 3000 && App.ClanWarContributionsDict[id].contributions.Count == 1));
      var bar = Create<ClanWarTopBarController>();
      bar.Setup();
      // Shown score = 3000 × (1 + 0.05 × 2) = 3300, and the share is 3300 / (3300 + 1000).
      Assert.Equal("3300", Field<UnityEngine.UI.Text>(bar, "_clanScoreLabel").text);
      Assert.Equal(3300f / 4300f, bar.GetWarPercentageResult(), 4);

      // After the war's end the reward summary lists the chests; claiming pays them once.
      DateTime end = war.EndDate;
      // The server clock is moved one minute past the war's end, so the rewards are due.
      _server.State.Clock = () => end.AddMinutes(1);
      controller.CheckClanWarRewards();
      Assert.True(_game.Run(() => App.ClanWarRewards != null && App.ClanWarRewards.enoughContribution));
      Assert.Equal(3, App.ClanWarRewards.chests.Count);
      // The results pop-up's claim button hands the rewards to the claim pop-up.
      var screens = RewardScreens();
      // Three chest detail views are built for the pop-up, and each must hold its _3dChest before
      // ClaimRewards.
      var results = Create<ClanWarResultsPopUp>(popUp => SetField(popUp, "_chests", Enumerable.Range(0, 3).Select(i => Create<ClanWarChestDetails>(null, true)).ToArray()));
      Assert.All(Field<ClanWarChestDetails[]>(results, "_chests"), chest => Assert.NotNull(Field<GameObject>(chest, "_3dChest")));
      results.ClaimRewards();
      // Claiming clears App.ClanWarRewards, records the player in RewardsClaimed and hands three
      // chest rewards to the claim pop-up.
      Assert.True(_game.Run(() => App.ClanWarRewards == null));
      Assert.Contains(_user.Id, war.RewardsClaimed);
      Assert.Equal(3, Field<List<HandlerResponses.ChestRewards>>(screens.ClanWarClaimRewardPopUp, "_chestRewards").Count);
      // After all three chests are opened, the game's currencies must equal the server's.
      _game.OpenChests(screens.ClanWarClaimRewardPopUp, 3);
      Assert.Equal(_user.SoftCurrency, App.UserProfile.SoftCurrency);
      Assert.Equal(_user.HardCurrency, App.UserProfile.HardCurrency);

      // The history keeps the raw score of 3000 and the 2 sync wins, without the bonus.
      var history = Wait(App.GetLastClanWarsResults(id)).clanWarBattles.Single();
      Assert.Equal(3000, history.clanScore);
      Assert.Equal(2, history.clanSyncBattleWins);
    }
  

    [Fact]
    public void SyncBattleReadyLobbyAndStart()
    {
      ClanRecord opponent;
      var clan = LaunchInClan(out opponent);
      var mates = Enumerable.Range(0, 2).Select(i => OtherUser()).ToList();
      var rivals = Enumerable.Range(0, 2).Select(i => OtherUser()).ToList();
      // Two mates and two rivals, so each side has three players with its owner.
      foreach (var mate in mates) _server.State.Clans.Join(clan, mate, 1);
      foreach (var rival in rivals) _server.State.Clans.Join(opponent, rival, 1);
      // Opts in through App directly instead of through the pop-up.
      Wait(App.SetClanWarParticipation(new UniqueId(clan.Id), true));
      Create<ClanWarController>();
      Assert.True(_game.Run(() => App.ClanWar != null));
      var war = _server.State.Clans.Wars.Single();

      // Their leader is ready already; ours says ready, and the syncbattle.update push merges by clan.
      war.JoinStates[opponent.Id] = true;
      App.SetSyncBattleParticipation(true);
      Assert.True(_game.Run(() => App.ClanWar.syncBattle.joinStates.Count(j => j.ready) == 2));

      // Everybody else waits in the lobby; the player's join fills it and syncBattle.start arrives.
      foreach (var p in mates) war.Lobby.Add(new KeyValuePair<string, string>(p.Id, clan.Id));
      foreach (var p in rivals.Concat(new[] { _server.State.Users[opponent.OwnerId] })) war.Lobby.Add(new KeyValuePair<string, string>(p.Id, opponent.Id));
      SimpleJson.JsonObject start = null;
      Action<SimpleJson.JsonObject> started = json => start = json;
      var countdown = new List<int>();
      Action<int> tick = seconds => countdown.Add(seconds);
      // App's events are static, so the handlers are detached in finally to stop them outliving
      // this test.
      App.SyncBattleStart += started;
      App.SyncBattleStartInSeconds += tick;
      try
      {
        Create<StartBattleController>();
        // JoinLobby adds the player as the sixth; the start then arrives, and the countdown
        // reaches 1.
        Create<LevelSelectController>().JoinLobby();
        Assert.True(_game.Run(() => start != null));
        Assert.True(_game.Run(() => countdown.Contains(1)));
      }
      finally
      {
        App.SyncBattleStart -= started;
        App.SyncBattleStartInSeconds -= tick;
      }
      // The 5-s countdown before joining the room (placeholder windows may hold further StartBattleControllers).
      Assert.Equal(new[] { 5, 4, 3, 2, 1 }, countdown.Distinct());
      var room = ExtensionMethods.DeserializeObject<StartBattleController.StartSyncBattlejson>(start["action"]).room;
      Assert.Equal("127.0.0.1", room.host);
      Assert.Equal(7777, room.port);
      // Starting the battle empties the lobby on the server.
      Assert.Empty(war.Lobby);
    }
  

    [Fact]
    public void ClanWarChatShowsHistorySendsMessagesAndMutesReportedPlayers()
    {
      ClanRecord opponent;
      var clan = LaunchInClan(out opponent);
      Wait(App.SetClanWarParticipation(new UniqueId(clan.Id), true));
      Create<ClanWarController>();
      Assert.True(_game.Run(() => App.ClanWar != null));
      var rival = _server.State.Users[opponent.OwnerId];
      var ally = OtherUser();
      // Topic of this war's chat room, built from the war's chatId.
      string topic = "chat/battletanks/room/clanwar/" + App.ClanWar.chatId;

      // Others' lines go over one broker connection (so in order), stamped as a synced game stamps them.
      var client = new MqttSession(_server, rival.PublicId, "battletanks:" + rival.Id);
      // Connects to the broker as the rival and waits up to 10 s.
      Assert.True(client.Connected.Wait(TimeSpan.FromSeconds(10)));
      // Publishes a hand-built message: a new id, a round-trip ISO 8601 timestamp, type 1, the
      // text, a mention of the player, and the sender's public id and name.
      Action<UserRecord, string, DateTime> say = (from, text, time) => client.Client.Publish(topic, "{\"id\":\"" + Guid.NewGuid() +
        "\",\"timestamp\":\"" + time.ToString("o") + "\",\"type\":1,\"message\":\"" + text + "\",\"mentions\":[\"" + _user.PublicId +
        "\"],\"requestor\":{\"publicID\":\"" + from.PublicId + "\",\"name\":\"" + from.Name + "\",\"metadata\":{}}}");

      // The rival spoke before the player opened the chat: it comes back from the broker's /history.
      say(rival, "ready?", DateTime.UtcNow.AddMinutes(-1));
      var row = Template<MessageItem>();
      row.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
      // Sets a 50-message cap and the row template on each ClanWarChat through the creation
      // callback, so the second chat is built the same way.
      Action<ClanWarChat> cache = c => { SetField(c, "_maxMessages", 50); SetField(c, "_messageItemClan", row); };
      var chat = Create(cache);
      var messages = Field<List<MessageItem.MessageInfo>>(chat, "_messages");
      // Realtime waits in real time for broker traffic; the list is newest first, with messages[0]
      // as the latest line.
      Assert.True(Realtime(() => messages.Count == 1));
      Assert.Equal("ready?", messages[0].message);

      Field<UnityEngine.UI.InputField>(chat, "_inputField").text = "always";
      // The player's own line goes to the front with the player's public id.
      chat.SendMessage();
      Assert.True(Realtime(() => messages.Count == 2));
      Assert.Equal("always", messages[0].message);
      Assert.Equal(App.UserProfile.PublicId, messages[0].requestorPublicID);

      // The rival speaks in the open chat: the line comes in live.
      say(rival, "go!", App.ServerTime);
      Assert.True(Realtime(() => messages.Count == 3));
      Assert.Equal(new UniqueId(rival.PublicId), messages[0].requestorPublicID);

      // Reporting the rival (as the chat's report button does, with its mute list) sends the report; muting keeps the
      // rival's live lines out of the open chat and, once it is closed, the rival's lines out of the next chat.
      var report = Create<ReportAbuseWindow>();
      // Setup gets the chat's ban list, so muting reaches the open chat.
      report.Setup(new UniqueId(rival.PublicId), "ready?", Field<PlayerBanList>(chat, "_banList"));
      report.ReportAbuse();
      Assert.True(_game.Run(() => _server.State.AbuseReports.Count == 1));
      Assert.Equal(rival.PublicId, (string)_server.State.AbuseReports[0]["offenderPublicId"]);
      // After muting, the rival's next line is dropped while the ally's comes through.
      report.MuteUser(1);
      say(rival, "again", App.ServerTime);
      say(ally, "gg", App.ServerTime);
      Assert.True(Realtime(() => messages[0].message == "gg"));
      // Four lines, newest first, without "again".
      Assert.Equal(new[] { "gg", "go!", "always", "ready?" }, messages.Select(m => m.message));
      UnityEngine.Object.DestroyImmediate(chat.gameObject);
      // A new chat loads the history without the muted rival's lines, leaving only the ally's and
      // the player's.
      var muted = Field<List<MessageItem.MessageInfo>>(Create(cache), "_messages");
      Assert.True(Realtime(() => muted.Count == 2));
      Assert.Equal(new[] { "gg", "always" }, muted.Select(m => m.message));
      client.Client.Disconnect();
    }
  

    [Fact]
    public void LeaderboardTabsAndTopPlayersBarRankPlayersAndClans()
    {
      var others = new List<UserRecord>();
      Launch(user =>
      {
        // Total scores: player 200, others 500, 100 and 300. League scores are a tenth of those
        // (20, 50, 10 and 30). Both boards therefore rank 500, 300, the player, then 100.
        user.TotalScore = 200;
        user.LeagueScore = 20;
        foreach (int score in new[] { 500, 100, 300 })
        {
          var other = _server.State.CreateUser();
          other.TotalScore = score;
          other.LeagueScore = score / 10;
          others.Add(other);
        }
      });
      // A flag on the top player, checked later in the ticker's first slot.
      others[0].CountryFlagId = App.Flags[1].UniqueId.ToString();
      // Medals: Top Dogs 900, Mine 100 from ServerClan, Third 50, giving that order.
      ServerClan(others[0], "Top Dogs", 0).Medals = 900;
      ServerClan(_user, "Mine", 0);
      ServerClan(others[1], "Third", 0).Medals = 50;
      App.UpdatePlayerClan();
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));

      var window = Create<LeaderboardsWindow>();
      // Waits for all four leaderboard tabs to fill.
      Assert.True(_game.Run(() => Field<bool>(window, "_filledUpBest") && Field<bool>(window, "_filledUpLeague") &&
                              Field<bool>(window, "_filledUpTournament") && Field<bool>(window, "_filledUpBestLegions")));
      var best = Field<List<PlayerLeaderboardItem.PlayerLeaderboardInfo>>(window, "_bestPlayers");
      Assert.Equal(new[] { others[0].Name, others[2].Name, _user.Name, others[1].Name }, best.Select(p => p.name));
      Assert.True(best[2].isPlayer);
      Assert.Equal(_user.Name, Field<List<PlayerLeaderboardItem.PlayerLeaderboardInfo>>(window, "_leaguePlayers")[2].name);
      Assert.Equal(new[] { "Top Dogs", "Mine", "Third" }, Field<List<ClanItem.ClanInfo>>(window, "_bestLegions").Select(c => c.name));
      // The player's clan row reports position 2.
      Assert.Equal("2", Field<ClanItem.ClanInfo>(window, "_localBestLegionPlayer").position);

      // The garage ticker: the top three players and clans in their slots.
      Func<TopPlayerBarItem[]> slots = () => Enumerable.Range(0, 3).Select(i => Create<TopPlayerBarItem>()).ToArray();
      var bar = Create<TopPlayersBarWindow>(b =>
      {
        foreach (string name in new[] { "_topPlayers", "_tournamentPlayers", "_topLegions" })
          SetField(b, name, slots());
      });
      Assert.True(_game.Run(() => Field<bool>(bar, "_topPlayersLoaded") && Field<bool>(bar, "_topClansLoaded")));
      var top = Field<TopPlayerBarItem[]>(bar, "_topPlayers");
      // The top three players in score order, with the player third.
      Assert.Equal(new[] { others[0].Name, others[2].Name, _user.Name }, top.Select(t => Field<UnityEngine.UI.Text>(t, "_playerName").text));
      Assert.Equal(App.Flags[1].Sprite, Field<UnityEngine.UI.Image>(top[0], "_flagSprite").sprite);
      Assert.Equal("Mine", Field<UnityEngine.UI.Text>(Field<TopPlayerBarItem[]>(bar, "_topLegions")[1], "_playerName").text);
    }
  

    [Fact]
    public void MailboxAcceptsClanInvitesAndShowsTheNewsOfTheCurrentLanguage()
    {
      Launch();
      var inviting = ServerClan(OtherUser(), "Inviters", 1);
      inviting.Invites.Add(_user.Id);

      // News come from the remote config: one running announcement, one that ended.
      string language = BRIBEVEL.Modules.LocalizationManager.CurrentLanguage;
      DateTime now = DateTime.UtcNow;
      var news = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject("{\"Enabled\":true,\"Announcements\":[" +
        "{\"StartDate\":\"" + now.AddDays(-1).ToString("o") + "\",\"EndDate\":\"" + now.AddDays(1).ToString("o") + "\"," +
        "\"Title\":{\"default\":\"News\",\"" + language + "\":\"Patch notes\"},\"Content\":{\"default\":\"New tanks\"}}," +
        "{\"StartDate\":\"" + now.AddDays(-9).ToString("o") + "\",\"EndDate\":\"" + now.AddDays(-2).ToString("o") + "\",\"Title\":{\"default\":\"Old\"}}]}");
      // RemoteConfig.Values is a private static property, read by reflection; the news goes in
      // under AnnouncementController before the mailbox opens.
      var values = (SimpleJson.JsonObject)typeof(BRIBEVEL.Modules.RemoteConfig).GetProperty("Values", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
      values["AnnouncementController"] = news;

      var mailbox = Create<MailboxWindow>(rect: true);
      // The field is read as object first, because it is not yet a filled list until the invites
      // load.
      Assert.True(_game.Run(() => Field<object>(mailbox, "_clanInviteInfos") is List<ClanInviteItem.ClanInviteInfo> list && list.Count == 1));
      var invite = Field<List<ClanInviteItem.ClanInviteInfo>>(mailbox, "_clanInviteInfos").Single();
      Assert.Equal("Inviters", invite.name);
      Assert.True(Field<GameObject>(mailbox, "_inviteNotification").activeSelf);

      // The invite's accept button.
      typeof(MailboxWindow).GetMethod("AcceptButtonPressed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mailbox, new object[] { invite.clanId });
      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      Assert.Equal("Inviters", App.UserProfile.PlayerClan.Clan.name);
      Assert.Equal(2, inviting.Members.Count);
      // The loading icon shown while the answer was sent is gone once it came back.
      Assert.False(Field<GameObject>(mailbox, "_loadingIcon").activeSelf);

      mailbox.ShowWhatsNew();
      var scroller = Field<EnhancedUI.EnhancedScroller.EnhancedScroller>(mailbox, "_clanInvitesScroller");
      // The scroller reports one cell, and only the running announcement is returned.
      Assert.Equal(1, mailbox.GetNumberOfCells(scroller));
      var shown = Field<AnnouncementController>(mailbox, "_announcementController").GetAnnouncements().Single();
      // The title comes in the current language and the content from default.
      Assert.Equal("Patch notes", shown.GetTitle());
      Assert.Equal("New tanks", shown.GetContent());
    }
  

    // Rules the jobs rest on.

    [Fact]
    public void ClanWarBarAppliesTheWinBonusAndShowsChestsPastAThirdHalfAndTwoThirds()
    {
      Launch();
      var bar = Create<ClanWarTopBarController>();
      // Runs the engine for 0.1 s before App.ClanWar is assigned.
      Engine.RunUntil(() => false, 0.1f);

      // 5 % per sync battle win: 1000 with 3 wins counts 1150 against 1000 with none.
      App.ClanWar = new HandlerResponses.UserProfile.ClanWar
      {
        clanName = "Alpha", opponentName = "Bravo", clanScore = 1000, opponentScore = 1000, clanSyncBattleWins = 3,
        endDate = DateTime.UtcNow.AddDays(1), clanBadgeBg = App.ClanBadgeBackgrounds[0].UniqueId, clanBadgePattern = App.ClanBadgePatterns[0].UniqueId,
        opponentBadgeBg = App.ClanBadgeBackgrounds[0].UniqueId, opponentBadgePattern = App.ClanBadgePatterns[0].UniqueId
      };
      // Assigning App.ClanWar updates the labels; the share is 1150 / 2150, about 0.535.
      Assert.Equal("1150", Field<UnityEngine.UI.Text>(bar, "_clanScoreLabel").text);
      Assert.Equal("1000", Field<UnityEngine.UI.Text>(bar, "_opponentScoreLabel").text);
      Assert.Equal(1150f / 2150f, bar.GetWarPercentageResult(), 4);

      // Calls UpdateStatusBar with the share and returns the left, big and right chests'
      // visibility as a string of digits.
      Func<float, string> chests = share =>
      {
        bar.UpdateStatusBar(share);
        return string.Concat(new[] { "_smallChestLeft", "_bigChest", "_smallChestRight" }.Select(n => Field<RectTransform>(bar, n).gameObject.activeSelf ? "1" : "0"));
      };
      // Exactly a third shows no chest, 0.34 the left one, 0.5 still only the left with the big
      // team image off, 0.51 adds the big one, 0.67 shows all three, and 0.2 hides them all again.
      Assert.Equal("000", chests(1f / 3f));
      Assert.Equal("100", chests(0.34f));
      Assert.Equal("100", chests(0.5f));
      Assert.False(Field<UnityEngine.UI.Image>(bar, "_bigChestTeam").enabled);
      Assert.Equal("110", chests(0.51f));
      Assert.Equal("111", chests(0.67f));
      Assert.Equal("000", chests(0.2f));
    }

    [Fact]
    public void UserClanListsAreRebuiltWithoutDuplicatesKeepingTheLastApprovedClan()
    {
      Launch();
      var mine = ServerClan(_user, "Mine", 0);
      var inviting = ServerClan(OtherUser(), "Inviters", 1);
      inviting.Invites.Add(_user.Id);
      // A server answer that lists each clan twice.
      _server.State.Clans.All["again-" + inviting.Id] = inviting;
      _server.State.Clans.All["again-" + mine.Id] = mine;
      // A stale local application that must be gone after the rebuild.
      App.UserProfile.PlayerClan.PendingApplications.Add(new PlayerClanData.PlayerClans { name = "Stale" });

      App.UpdatePlayerClan();

      Assert.True(_game.Run(() => App.UserProfile.PlayerClan.Clan != null));
      Assert.Equal("Inviters", App.UserProfile.PlayerClan.PendingInvites.Single().name);
      // Only one approved entry despite the duplicate.
      Assert.Equal("Mine", App.UserProfile.PlayerClan.Approved.Single().name);
      Assert.Empty(App.UserProfile.PlayerClan.PendingApplications);
      Assert.Equal("Mine", App.UserProfile.PlayerClan.Clan.name);
    }

    private void StartOffline()
    {
      // A first launch without Launch's callback, so _server and _user stay unset and these tests
      // use only game-side code.
      _game = GameFixture.FirstLaunch();
    }

    [Fact]
    public void SyncBattleUpdatesMergeJoinStatesByClanAndReplaceTheLobby()
    {
      StartOffline();
      var app = UnityEngine.Object.FindObjectOfType<App>();
      // ApplySyncBattleChanges is private, so it is invoked by reflection.
      MethodInfo apply = typeof(App).GetMethod("ApplySyncBattleChanges", BindingFlags.Instance | BindingFlags.NonPublic);
      UniqueId a = UniqueId.Generate(), b = UniqueId.Generate(), player = UniqueId.Generate();
      Func<UniqueId, bool, HandlerResponses.UserProfile.SyncBattleJoinState> join = (clan, ready) => new HandlerResponses.UserProfile.SyncBattleJoinState { clanId = clan, ready = ready };
      var changes = new HandlerResponses.UserProfile.ClanWarSyncBattleState
      {
        joinStates = new List<HandlerResponses.UserProfile.SyncBattleJoinState> { join(a, true), join(b, true) },
        lobby = new HandlerResponses.UserProfile.SyncBattleLobby { players = new List<HandlerResponses.UserProfile.SyncBattleLobbyMember> { new HandlerResponses.UserProfile.SyncBattleLobbyMember { publicId = player, clanId = b } } }
      };

      // Without a war the update is dropped.
      apply.Invoke(app, new object[] { changes });
      Assert.Null(App.ClanWar);

      // Existing state: clan a not ready, and an empty lobby.
      var kept = join(a, false);
      App.ClanWar = new HandlerResponses.UserProfile.ClanWar
      {
        syncBattle = new HandlerResponses.UserProfile.ClanWarSyncBattleState
        {
          joinStates = new List<HandlerResponses.UserProfile.SyncBattleJoinState> { kept },
          lobby = new HandlerResponses.UserProfile.SyncBattleLobby { players = new List<HandlerResponses.UserProfile.SyncBattleLobbyMember>() }
        }
      };
      int updates = 0;
      Action updated = () => updates++;
      App.ClanWarUpdated += updated;
      // One application must raise ClanWarUpdated once, set clan a's existing entry to ready in
      // place, append clan b's entry and replace the lobby.
      apply.Invoke(app, new object[] { changes });
      App.ClanWarUpdated -= updated;

      Assert.Equal(1, updates);
      Assert.Same(kept, App.ClanWar.syncBattle.joinStates[0]);
      Assert.True(kept.ready);
      Assert.Equal(b, App.ClanWar.syncBattle.joinStates[1].clanId);
      Assert.Equal(player, App.ClanWar.syncBattle.lobby.players.Single().publicId);
    }

    [Fact]
    public void ChatMessagesSurviveTheirJsonRoundTripAndOnlyTextMessagesCarryText()
    {
      StartOffline();
      var chat = new GameObject("chat").AddComponent<ChatController>();
      MethodInfo create = typeof(ChatController).GetMethod("CreateMessageJson", BindingFlags.Instance | BindingFlags.NonPublic);
      MethodInfo parse = typeof(ChatController).GetMethod("ParseMessageJson", BindingFlags.Instance | BindingFlags.NonPublic);
      // Builds the JSON with CreateMessageJson, turns it into a string and parses it back with
      // ParseMessageJson.
      Func<ChatController.ChatMessageObject, ChatController.ChatMessageObject> roundTrip = m =>
        (ChatController.ChatMessageObject)parse.Invoke(chat, new object[] { create.Invoke(chat, new object[] { m }).ToString() });
      UniqueId mentioned = UniqueId.Generate();
      var sent = new ChatController.ChatMessageObject
      {
        type = (int)ChatController.ChatMessageObject.ChatMessageType.Normal, message = "hi @Rival", mentions = new List<UniqueId> { mentioned },
        requestor = new ChatController.ChatMessageObject.UserInfo { publicID = UniqueId.Generate(), name = "Me", membershipCount = 1, metadata = new ChatController.ChatMessageObject.UserInfo.Metadata { totalScore = 42 } },
        clan = new ChatController.ChatMessageObject.ClanInfo
        {
          name = "Alpha", publicID = UniqueId.Generate(), autoJoin = true, membershipCount = 3,
          metadata = new ChatController.ChatMessageObject.ClanInfo.Metadata { icon = new ChatController.ChatMessageObject.ClanInfo.Metadata.Icon { pattern = UniqueId.Generate() } }
        }
      };

      var received = roundTrip(sent);

      Assert.Equal(ChatController.ChatMessageObject.ChatMessageType.Normal, received.MsgType);
      Assert.Equal("hi @Rival", received.message);
      Assert.Equal(new[] { mentioned }, MentionController.GetMentionsList(received.mentions));
      Assert.Equal(sent.requestor.publicID, received.requestor.publicID);
      Assert.Equal(42, received.requestor.metadata.totalScore);
      Assert.Equal(sent.clan.metadata.icon.pattern, received.clan.metadata.icon.pattern);
      Assert.True(received.clan.autoJoin);
      // The parsed message has a non-empty id although the sent one set none.
      Assert.NotEqual(UniqueId.Empty, received.id);

      // For ClanWarOptIn, the text and mentions come back null, and malformed JSON parses to null.
      sent.type = (int)ChatController.ChatMessageObject.ChatMessageType.ClanWarOptIn;
      var notice = roundTrip(sent);
      Assert.Equal(ChatController.ChatMessageObject.ChatMessageType.ClanWarOptIn, notice.MsgType);
      Assert.Null(notice.message);
      Assert.Null(MentionController.GetMentionsList(notice.mentions));
      Assert.Null(parse.Invoke(chat, new object[] { "{not json" }));
    }

    [Fact]
    public void AnnouncementsShowInsideTheirDatesInTheCurrentLanguageOrTheDefault()
    {
      StartOffline();
      DateTime now = App.ServerTime;
      // CanShow is true inside the dates and false before or after them, yet a null start with a
      // past end still shows.
      Func<DateTime?, DateTime?, bool> canShow = (start, end) => new AnnouncementController.Announcement { StartDate = start, EndDate = end }.CanShow();
      Assert.True(canShow(now.AddHours(-1), now.AddHours(1)));
      Assert.False(canShow(now.AddHours(1), now.AddHours(2)));
      Assert.False(canShow(now.AddHours(-2), now.AddHours(-1)));
      Assert.True(canShow(null, now.AddHours(-1)));

      string language = BRIBEVEL.Modules.LocalizationManager.CurrentLanguage;
      var news = new AnnouncementController.Announcement();
      news.Title["default"] = "News";
      news.Title[language] = "Local news";
      news.Content["default"] = "Text";
      news.Content["xx-other"] = "Other text";
      // The title uses the current language; the content falls back to default, ignores other
      // languages, and is null once empty.
      Assert.Equal("Local news", news.GetTitle());
      Assert.Equal("Text", news.GetContent());
      news.Content.Clear();
      Assert.Null(news.GetContent());
    }
  }
}
