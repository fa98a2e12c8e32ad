using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Server;
using Server.Handlers;
using Server.State;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // Jobs 37-44 through the game: a returning launch synced with the server stand-in (App as the host
  // builds it), then each job's windows and App calls driven as the player drives them.
  public class JobsClanGameTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs-clan-game-" + Guid.NewGuid().ToString("N"));
    private ServerStandIn _server;
    private UserRecord _user;

    private readonly List<GameObject> _windows = new List<GameObject>();

    public void Dispose()
    {
      // Windows go first, while App lives: they leave App's static events as they do when closed.
      foreach (var window in _windows) UnityEngine.Object.DestroyImmediate(window);
      Engine.Reset();
      if (_server != null) _server.Stop();
      if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private void Launch(Action<UserRecord> prepare = null)
    {
      _server = new ServerStandIn(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 7777 });
      _server.Start();
      _user = _server.State.CreateUser();
      _user.TotalBattles = 20;
      foreach (string tutorial in UserRecord.Tutorials) _user.TutorialFlags[tutorial] = true;
      if (prepare != null) prepare(_user);
      Engine.Initialize(_folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(_user.Id);
      Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = _server.GateUrl }, line => File.AppendAllText("/tmp/j17b/log", line + "\n"));
      Assert.True(Until(() => { milestones.Poll(); return milestones.Reached(Milestones.ServerSyncDone); }));
    }

    private static bool Until(Func<bool> condition)
    {
      return Engine.RunUntil(condition, 120f);
    }

    private T Create<T>() where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      _windows.Add(go);
      go.SetActive(false);
      T component = go.AddComponent<T>();
      Engine.AssignPlaceholders(go);
      FillKeys(go);
      go.SetActive(true);
      return component;
    }

    /// <summary>The localization key assets a scene would reference (placeholders leave assets unset).</summary>
    private static void FillKeys(GameObject go)
    {
      foreach (Component c in go.GetComponentsInChildren<Component>(true))
        for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
          foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            if (f.FieldType == typeof(BRIBEVEL.Modules.LocalizationKey) && f.GetValue(c) == null)
            {
              var key = ScriptableObject.CreateInstance<BRIBEVEL.Modules.LocalizationKey>();
              key.Translations = new List<BRIBEVEL.Modules.LocalizationKey.LanguageValuePair>();
              f.SetValue(c, key);
            }
    }

    private static T Field<T>(object owner, string name)
    {
      return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    private UserRecord OtherUser()
    {
      return _server.State.CreateUser();
    }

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
      _server.State.Clans.All[clan.Id] = clan;
      _server.State.Clans.Join(clan, owner, ClanRecord.OwnerLevel);
      return clan;
    }

    private static T Wait<T>(Framework.Task<T> task)
    {
      Assert.True(Until(() => task.IsFinished));
      Assert.False(task.IsFaulted);
      return task.Result;
    }

    private static void Wait(Framework.Task task)
    {
      Assert.True(Until(() => task.IsFinished));
      Assert.False(task.IsFaulted);
    }

    [Fact]
    public void Job37CreateLegionCreatesTheClanThenEditsItsBadgeAndDescription()
    {
      Launch();
      var window = Create<CreateLegion>();
      Field<UnityEngine.UI.InputField>(window, "_legionName").text = "Iron Wolves";
      window.IncrementType();

      window.SaveClan();

      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan != null));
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
      badge.SaveBadge();
      Field<UnityEngine.UI.InputField>(window, "_descriptionText").text = "we roll";
      window.SaveClan();

      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan.description == "we roll"));
      Assert.Equal(App.ClanBadgeBackgrounds[1].UniqueId.ToString(), clan.Background);
      Assert.Equal(App.ClanBadgePatterns[1].UniqueId, App.UserProfile.PlayerClan.Clan.pattern);
    }
  

    [Fact]
    public void Job38SearchSuggestApplyAnswerInvitesAndLeave()
    {
      Launch();
      var open = ServerClan(OtherUser(), "Open Door", 0);
      var request = ServerClan(OtherUser(), "By Request", 1);
      var inviting = ServerClan(OtherUser(), "Inviters", 1);

      Assert.Equal(request.Id, Wait(App.SearchClans("request")).clans.Single().clanId.ToString());
      Assert.Equal(3, Wait(App.GetSuggestedClans(0, 10)).clans.Count);

      // Applying to a clan by request leaves a pending application; an invite arrives by clan.update.
      var legion = Create<LegionWindow>();
      legion.Init(new UniqueId(request.Id));
      legion.JoinClanPressed();
      Assert.True(Until(() => request.Applications.Contains(_user.Id)));
      inviting.Invites.Add(_user.Id);
      ClanHandler.PushUpdate(_server.Pomelo, new[] { _user.Id }, inviting.Id);
      Assert.True(Until(() => App.UserProfile.PlayerClan.PendingInvites.Count == 1));
      Assert.Equal("Inviters", App.UserProfile.PlayerClan.PendingInvites[0].name);
      Assert.Equal("By Request", App.UserProfile.PlayerClan.PendingApplications.Single().name);

      // Declining the invite drops it; accepting an open clan's join makes the player a member.
      legion.Init(new UniqueId(inviting.Id));
      legion.DeclineInvitation();
      Assert.True(Until(() => App.UserProfile.PlayerClan.PendingInvites.Count == 0));
      Assert.Empty(inviting.Invites);
      legion.Init(new UniqueId(open.Id));
      legion.JoinClanPressed();
      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan != null));
      Assert.Equal("Open Door", App.UserProfile.PlayerClan.Clan.name);
      Assert.Equal(2, open.Members.Count);

      var profile = Create<LocalUserProfileWindow>();
      profile.ConfirmLeaveClan();
      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan == null));
      Assert.Null(_user.ClanId);
      Assert.Single(open.Members);
    }

    [Fact]
    public void Job39OwnerInvitesPromotesDemotesAndKicksFromTheProfileWindow()
    {
      UserRecord member = null, stranger = null;
      ClanRecord clan = null;
      Launch(user =>
      {
        member = _server.State.CreateUser();
        stranger = _server.State.CreateUser();
      });
      clan = ServerClan(_user, "Steel Rain", 0);
      _server.State.Clans.Join(clan, member, 1);
      App.UpdatePlayerClan();
      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan != null));

      var window = Create<UserProfileWindow>();
      window.Setup(Wait(App.GetPublicUserProfile(new UniqueId(member.PublicId))).Create(App.UserProfileData));
      window.PromotePlayer();
      Assert.True(Until(() => clan.Level(member.Id) == 2));
      window.DemotePlayer();
      Assert.True(Until(() => clan.Level(member.Id) == 1));
      window.KickPlayer();
      Assert.True(Until(() => clan.Members.Count == 1));
      Assert.True(clan.Banned.ContainsKey(member.Id));
      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan.members.Count == 1));

      window.Setup(Wait(App.GetPublicUserProfile(new UniqueId(stranger.PublicId))).Create(App.UserProfileData));
      window.InvitePlayer();
      Assert.True(Until(() => clan.Invites.Contains(stranger.Id)));
    }
  

    /// <summary>The player owns a clan; an opponent clan waits for a war.</summary>
    private ClanRecord LaunchInClan(out ClanRecord opponent)
    {
      Launch();
      var clan = ServerClan(_user, "Alpha", 0);
      opponent = ServerClan(OtherUser(), "Bravo", 0);
      opponent.ParticipatingInWar = true;
      App.UpdatePlayerClan();
      Assert.True(Until(() => App.UserProfile.PlayerClan.Clan != null));
      return clan;
    }

    [Fact]
    public void Job40ClanWarOptInScoreBarRewardsAndHistory()
    {
      ClanRecord opponent;
      var clan = LaunchInClan(out opponent);

      Create<ClanWarJoinPopUp>().PressedJoin();
      Assert.True(Until(() => App.ClanWarParticipation));
      Assert.True(clan.ParticipatingInWar);

      var controller = Create<ClanWarController>();
      Assert.True(Until(() => App.ClanWar != null && App.ClanWarContributionsDict.Count == 2));
      Assert.Equal(opponent.Id, App.ClanWar.opponentId.ToString());

      // Our side scores 3000 with two sync battle wins (+5 % each), theirs 1000.
      var war = _server.State.Clans.Wars.Single();
      _server.State.Clans.Contribute(_server.State, _user, 3000);
      _server.State.Clans.Contribute(_server.State, _server.State.Users[opponent.OwnerId], 1000);
      war.SyncBattleWins[war.Side(clan.Id)] = 2;
      controller.UpdateClanWar();
      var id = new UniqueId(clan.Id);
      Assert.True(Until(() => App.ClanWar.clanScore == 3000 && App.ClanWarContributionsDict[id].contributions.Count == 1));
      var bar = Create<ClanWarTopBarController>();
      bar.Setup();
      Assert.Equal("3300", Field<UnityEngine.UI.Text>(bar, "_clanScoreLabel").text);
      Assert.Equal(3300f / 4300f, bar.GetWarPercentageResult(), 4);

      // After the war's end the reward summary lists the chests; claiming pays them once.
      DateTime end = war.EndDate;
      _server.State.Clock = () => end.AddMinutes(1);
      controller.CheckClanWarRewards();
      Assert.True(Until(() => App.ClanWarRewards != null && App.ClanWarRewards.enoughContribution));
      Assert.Equal(3, App.ClanWarRewards.chests.Count);
      Assert.Equal(3, Wait(App.ClaimClanWarRewards()).rewards.Count);
      Assert.Contains(_user.Id, war.RewardsClaimed);

      var history = Wait(App.GetLastClanWarsResults(id)).clanWarBattles.Single();
      Assert.Equal(3000, history.clanScore);
      Assert.Equal(2, history.clanSyncBattleWins);
    }
  

    [Fact]
    public void Job41SyncBattleReadyLobbyAndStart()
    {
      ClanRecord opponent;
      var clan = LaunchInClan(out opponent);
      var mates = Enumerable.Range(0, 2).Select(i => OtherUser()).ToList();
      var rivals = Enumerable.Range(0, 2).Select(i => OtherUser()).ToList();
      foreach (var mate in mates) _server.State.Clans.Join(clan, mate, 1);
      foreach (var rival in rivals) _server.State.Clans.Join(opponent, rival, 1);
      Wait(App.SetClanWarParticipation(new UniqueId(clan.Id), true));
      Create<ClanWarController>();
      Assert.True(Until(() => App.ClanWar != null));
      var war = _server.State.Clans.Wars.Single();

      // Their leader is ready already; ours says ready, and the syncbattle.update push merges by clan.
      war.JoinStates[opponent.Id] = true;
      App.SetSyncBattleParticipation(true);
      Assert.True(Until(() => App.ClanWar.syncBattle.joinStates.Count(j => j.ready) == 2));

      // Everybody else waits in the lobby; the player's join fills it and syncBattle.start arrives.
      foreach (var p in mates) war.Lobby.Add(new KeyValuePair<string, string>(p.Id, clan.Id));
      foreach (var p in rivals.Concat(new[] { _server.State.Users[opponent.OwnerId] })) war.Lobby.Add(new KeyValuePair<string, string>(p.Id, opponent.Id));
      SimpleJson.JsonObject start = null;
      Action<SimpleJson.JsonObject> started = json => start = json;
      App.SyncBattleStart += started;
      try
      {
        Create<LevelSelectController>().JoinLobby();
        Assert.True(Until(() => start != null));
      }
      finally
      {
        App.SyncBattleStart -= started;
      }
      var room = ExtensionMethods.DeserializeObject<StartBattleController.StartSyncBattlejson>(start["action"]).room;
      Assert.Equal("127.0.0.1", room.host);
      Assert.Equal(7777, room.port);
      Assert.Empty(war.Lobby);
    }
  }
}
