using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Server;
using SimpleJson;
using UnityEngine;
using Xunit;
using static Game.Tests.PomeloSession;
using ClanWrapper = HandlerResponses.ClanWrapper;

namespace Game.Tests
{
  // Clans, clan wars, chat and leaderboards against the server stand-in, spoken to with the
  // game's own Pomelo client and read back into the game's response classes.
  public class JobsClanTests : IDisposable
  {
    /// <summary>
    /// Server-only fixture whose room host and port come back in the sync battle start push, where
    /// the test asserts them.
    /// </summary>
    private readonly GameFixture _game = GameFixture.ServerOnly(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 7777 });
    private readonly ServerStandIn _server;

    public JobsClanTests()
    {
      // Kept so tests can read and change server state directly, bypassing the routes.
      _server = _game.Server;
    }

    public void Dispose()
    {
      // xUnit calls this after each test, so no server state carries from one test into another.
      _game.Dispose();
    }

    /// <summary>
    /// Session plus the public id other players use to address it, and a log of every push received
    /// on the routes Login subscribes.
    /// </summary>
    private class Player : PomeloSession
    {
      public string PublicId;
      /// <summary>
      /// Push handlers append under a lock on this list; tests search it by exact route key.
      /// </summary>
      public List<KeyValuePair<string, JsonObject>> Pushes = new List<KeyValuePair<string, JsonObject>>();

      public Player(ServerStandIn server) : base(server)
      {
      }
    }

    private Player Login()
    {
      var p = new Player(_server);
      // Handlers are attached before CreateUser, so pushes caused by later calls are recorded. The
      // keys are case-sensitive and assertions use the same spellings, including
      // "syncbattle.update" versus "syncBattle.start".
      foreach (string route in new[] { "clan.update", "clanwar.setParticipation", "syncbattle.update", "syncBattle.start" })
      {
        // Gives each handler its own copy of the route name to record with the payload.
        string r = route;
        p.Client.on(r, json => { lock (p.Pushes) p.Pushes.Add(new KeyValuePair<string, JsonObject>(r, json)); });
      }
      p.CreateUser();
      // The public id addresses other players in routes; UserId indexes server state and forms the
      // chat client id.
      p.PublicId = (string)((JsonObject)p.Call("metagame.userHandler.getUser")["user"])["publicId"];
      return p;
    }

    private static bool Ok(JsonObject answer)
    {
      // Error answers carry a numeric "code" (403, 404 and 409 in these tests, compared as long).
      // Any answer without that key counts as success.
      return !answer.ContainsKey("code");
    }

    /// <summary>
    /// Creates a clan with fixed icon and description metadata. Returns the id as a string so it
    /// compares directly with ToString of ids in later responses.
    /// </summary>
    private static string CreateClan(Player owner, string name, int clanType)
    {
      var metadata = new JsonObject();
      var icon = new JsonObject();
      icon["pattern"] = "ba000000-0000-4000-8000-000000000001";
      icon["background"] = "bb000000-0000-4000-8000-000000000001";
      metadata["icon"] = icon;
      metadata["description"] = "tanks";
      var created = owner.Call("metagame.clanHandler.createClan", "name", name, "clanType", clanType, "metadata", metadata);
      return created.DeserializeObject<ClanWrapper.CreatedClan>().clanId.ToString();
    }

    private ClanWrapper.Clan GetClan(Player p, string clanId)
    {
      return p.Call("metagame.clanHandler.getClan", "clanId", clanId).DeserializeObject<ClanWrapper.Clan>();
    }

    [Fact]
    public void CreateEditSearchAndSuggestClans()
    {
      var owner = Login();
      var other = Login();
      string clanId = CreateClan(owner, "Iron Wolves", 0);
      // Only the letter case differs from the existing name, yet the server answers 409, so clan
      // names clash regardless of case.
      Assert.Equal(409L, other.Call("metagame.clanHandler.createClan", "name", "iron wolves", "clanType", 0)["code"]);

      var edit = new JsonObject();
      edit["clanType"] = 1;
      var metadata = new JsonObject();
      metadata["description"] = "new rules";
      edit["metadata"] = metadata;
      // The edit has no name field; the next assertions show the name is kept while type and
      // description change.
      Assert.True(Ok(owner.Call("metagame.clanHandler.updateClan", "clanId", clanId, "clan", edit)));
      Assert.Contains(owner.Pushes, p => p.Key == "clan.update");

      var clan = GetClan(other, clanId);
      Assert.Equal("Iron Wolves", clan.name);
      Assert.Equal(1, clan.clanType);
      Assert.Equal("new rules", clan.metadata.description);
      Assert.Equal(owner.PublicId, clan.owner.publicId.ToString());
      // A new clan's roster holds only its creator, at level 5.
      Assert.Equal(5, clan.roster.Single().level);

      var found = other.Call("metagame.clanHandler.searchClans", "term", "wolv").DeserializeObject<ClanWrapper.SearchedClans>();
      Assert.Equal(clanId, found.clans.Single().clanId.ToString());
      var suggested = other.Call("metagame.clanHandler.getSuggestedClans", "from", 0, "size", 5).DeserializeObject<ClanWrapper.SuggestedClans>();
      // Suggestions for a player outside any clan include the one clan; the owner gets none, so a
      // player's own clan is not suggested back to them.
      Assert.Equal(clanId, suggested.clans.Single().publicId.ToString());
      Assert.Empty(owner.Call("metagame.clanHandler.getSuggestedClans", "from", 0, "size", 5).DeserializeObject<ClanWrapper.SuggestedClans>().clans);
    }

    [Fact]
    public void ApplyInviteAcceptDeclineAndLeave()
    {
      var owner = Login();
      var applicant = Login();
      var invitee = Login();
      // Across this test, type 0 admits applicants at once, type 1 queues them as pending and type
      // 2 refuses them with 403.
      string open = CreateClan(Login(), "Open Door", 0);
      string request = CreateClan(owner, "By Request", 1);
      string closed = CreateClan(Login(), "Closed Shop", 2);

      Assert.Equal(403L, applicant.Call("metagame.clanHandler.applyForMembership", "clanId", closed)["code"]);
      Assert.True(Ok(applicant.Call("metagame.clanHandler.applyForMembership", "clanId", request)));
      var lists = applicant.Call("metagame.clanHandler.getUserClans").DeserializeObject<ClanWrapper.UserClan>().clans;
      Assert.Equal(request, lists.pendingApplications.Single().clanId.ToString());
      Assert.Empty(lists.approved);

      // Denied applicants wait out the cooldown before applying again.
      Assert.True(Ok(owner.Call("metagame.clanHandler.approveOrDenyMembershipApplication", "clanId", request, "applicantId", applicant.PublicId, "action", "deny")));
      // After a denial the same clan refuses a new application, and the applicant shows up in the
      // clan's denied list.
      Assert.Equal(403L, applicant.Call("metagame.clanHandler.applyForMembership", "clanId", request)["code"]);
      Assert.Single(GetClan(owner, request).memberships.denied);

      // An open clan takes the player at once.
      Assert.True(Ok(applicant.Call("metagame.clanHandler.applyForMembership", "clanId", open)));
      Assert.Equal(open, applicant.Call("metagame.clanHandler.getUserClans").DeserializeObject<ClanWrapper.UserClan>().clans.approved.Single().clanId.ToString());

      // Invites: declined ones vanish, accepted ones make a member and appear in the profile's clans.
      Assert.True(Ok(owner.Call("metagame.clanHandler.inviteForMembership", "clanId", request, "inviteeId", invitee.PublicId)));
      // The invite arrives as a push; waiting for it first makes sure the profile read next
      // already lists the pending invite.
      Pump(() => invitee.Pushes.Any(p => p.Key == "clan.update"));
      var profile = invitee.Call("metagame.userHandler.getUser")["user"].DeserializeObject<HandlerResponses.UserProfile>();
      Assert.Equal(request, profile.clans.pendingInvites.Single().clanId.ToString());
      Assert.True(Ok(invitee.Call("metagame.clanHandler.approveOrDenyMembershipInvitation", "clanId", request, "action", "deny")));
      // Declining removes the invite, so approving it afterwards finds nothing (404). The owner
      // must invite again before an approval succeeds.
      Assert.Equal(404L, invitee.Call("metagame.clanHandler.approveOrDenyMembershipInvitation", "clanId", request, "action", "approve")["code"]);
      owner.Call("metagame.clanHandler.inviteForMembership", "clanId", request, "inviteeId", invitee.PublicId);
      Assert.True(Ok(invitee.Call("metagame.clanHandler.approveOrDenyMembershipInvitation", "clanId", request, "action", "approve")));
      Assert.Equal(2, GetClan(owner, request).membershipCount);

      // The owner leaving hands the clan to the remaining member.
      Assert.True(Ok(owner.Call("metagame.clanHandler.leaveClan", "clanId", request)));
      var clan = GetClan(invitee, request);
      Assert.Equal(invitee.PublicId, clan.owner.publicId.ToString());
      Assert.Empty(owner.Call("metagame.clanHandler.getUserClans").DeserializeObject<ClanWrapper.UserClan>().clans.approved);
    }

    [Fact]
    public void PromoteDemoteAndKickFollowTheLevelOffsets()
    {
      var owner = Login();
      var a = Login();
      var b = Login();
      string clanId = CreateClan(owner, "Steel Rain", 0);
      // Type 0 clan, so both players join at once at the same starting level.
      a.Call("metagame.clanHandler.applyForMembership", "clanId", clanId);
      b.Call("metagame.clanHandler.applyForMembership", "clanId", clanId);

      // Two members of equal level can't touch each other; the owner may.
      Assert.Equal(403L, a.Call("metagame.clanHandler.promoteOrDemoteMember", "clanId", clanId, "playerId", b.PublicId, "action", "promote")["code"]);
      Assert.Equal(403L, owner.Call("metagame.clanHandler.promoteOrDemoteMember", "clanId", clanId, "playerId", b.PublicId, "action", "demote")["code"]);
      // Three promotions leave a at level 4 (asserted below). A fourth would reach the owner's
      // level 5 and is refused with 403.
      for (int i = 0; i < 3; i++)
      {
        Assert.True(Ok(owner.Call("metagame.clanHandler.promoteOrDemoteMember", "clanId", clanId, "playerId", a.PublicId, "action", "promote")));
      }
      Assert.Equal(403L, owner.Call("metagame.clanHandler.promoteOrDemoteMember", "clanId", clanId, "playerId", a.PublicId, "action", "promote")["code"]);
      Assert.Equal(4, GetClan(owner, clanId).roster.Single(m => m.user.publicId.ToString() == a.PublicId).level);

      // b, below a, cannot kick a. a can kick b, which puts b in the banned list and blocks b's
      // new application. a cannot kick the owner, who is higher still.
      Assert.Equal(403L, b.Call("metagame.clanHandler.kickMember", "clanId", clanId, "playerId", a.PublicId)["code"]);
      Assert.True(Ok(a.Call("metagame.clanHandler.kickMember", "clanId", clanId, "playerId", b.PublicId)));
      Pump(() => b.Pushes.Any(p => p.Key == "clan.update"));
      Assert.Equal(b.PublicId, GetClan(owner, clanId).memberships.banned.Single().user.publicId.ToString());
      Assert.Equal(403L, b.Call("metagame.clanHandler.applyForMembership", "clanId", clanId)["code"]);
      Assert.Equal(403L, a.Call("metagame.clanHandler.kickMember", "clanId", clanId, "playerId", owner.PublicId)["code"]);
    }

    [Fact]
    public void ClanWarPairsClansAndPaysChestsByScoreShare()
    {
      var a = Login();
      var b = Login();
      string clanA = CreateClan(a, "Alpha", 0);
      string clanB = CreateClan(b, "Bravo", 0);
      // A clan that has not opted in has no current war.
      Assert.Null(a.Call("metagame.userHandler.getCurrentClanWar", "clanId", clanA)["clanWar"]);
      var opted = a.Call("metagame.clanHandler.setClanWarParticipation", "clanId", clanA, "participate", true);
      Assert.True(opted.DeserializeObject<ClanWrapper.SetClanWarParticipationResponse>().participating);
      b.Call("metagame.clanHandler.setClanWarParticipation", "clanId", clanB, "participate", true);
      Assert.Contains(a.Pushes, p => p.Key == "clanwar.setParticipation" && (bool)p.Value["participating"]);

      // Once both clans opt in, the server pairs them into one war with a chat and one join state
      // per clan.
      var war = a.Call("metagame.userHandler.getCurrentClanWar", "clanId", clanA)["clanWar"].DeserializeObject<HandlerResponses.UserProfile.ClanWar>();
      Assert.Equal(clanB, war.opponentId.ToString());
      Assert.True(war.valid);
      Assert.NotNull(war.chatId);
      Assert.Equal(2, war.syncBattle.joinStates.Count);

      // A scores 3000 to B's 1000: share 3/4 passes 1/3, 1/2 and 2/3 (small, big, small chests of tier 2).
      var users = _server.State.Users;
      // Contributions are written straight into state, so no battles need to be played to reach
      // the scores.
      _server.State.Clans.Contribute(_server.State, users[a.UserId], 3000);
      _server.State.Clans.Contribute(_server.State, users[b.UserId], 1000);
      var contributions = a.Call("metagame.userHandler.getClanWarContributions", "clanId", clanA).DeserializeObject<ClanWrapper.ClanWarContributions>();
      Assert.Equal(3000, contributions.contributions.Single().contribution);
      // While the war is still running the reward summary reports too little contribution.
      Assert.False(a.Call("metagame.userHandler.getClanWarReward").DeserializeObject<ClanWrapper.ClanWarRewardsSummary>().enoughContribution);

      DateTime end = war.endDate.Value;
      // The clock is a function on the state; moving it one minute past the war's end makes the
      // rewards available.
      _server.State.Clock = () => end.AddMinutes(1);
      var summary = a.Call("metagame.userHandler.getClanWarReward").DeserializeObject<ClanWrapper.ClanWarRewardsSummary>();
      Assert.True(summary.enoughContribution);
      Assert.Equal(new[] { "c4e50000-0000-4000-8000-000000000001", "c4e50000-0000-4000-8000-000000000002", "c4e50000-0000-4000-8000-000000000001" },
                   summary.chests.Select(c => c.ToString()));
      // Clan B's share is 1000 of 4000, or 1/4, which passes no threshold, so B earns no chests.
      Assert.Empty(b.Call("metagame.userHandler.getClanWarReward").DeserializeObject<ClanWrapper.ClanWarRewardsSummary>().chests);

      var claimed = a.Call("metagame.userHandler.claimClanWarReward").DeserializeObject<ClanWrapper.ClanWarRewards>();
      Assert.Equal(3, claimed.rewards.Count);
      // Rewards can be claimed only once; a second claim gets 403.
      Assert.Equal(403L, a.Call("metagame.userHandler.claimClanWarReward")["code"]);

      var history = a.Call("metagame.userHandler.getLastClanWarBattles", "clanId", clanA, "offset", 0, "limit", 10).DeserializeObject<ClanWrapper.ClanWarResults>();
      var result = history.clanWarBattles.Single();
      Assert.Equal(3000, result.clanScore);
      // The winner gains 15 medals and the loser drops by the same 15.
      Assert.Equal(15, result.clanDeltaMedals);
      Assert.Equal(-15, result.opponentDeltaMedals);
    }

    [Fact]
    public void SyncBattleLobbyStartsOnceBothClansHaveEnoughPlayers()
    {
      // Three players per clan: the owner plus two members who join the open clan by applying.
      var teamA = Enumerable.Range(0, 3).Select(i => Login()).ToList();
      var teamB = Enumerable.Range(0, 3).Select(i => Login()).ToList();
      string clanA = CreateClan(teamA[0], "Lobby A", 0);
      string clanB = CreateClan(teamB[0], "Lobby B", 0);
      foreach (var p in teamA.Skip(1)) p.Call("metagame.clanHandler.applyForMembership", "clanId", clanA);
      foreach (var p in teamB.Skip(1)) p.Call("metagame.clanHandler.applyForMembership", "clanId", clanB);
      teamA[0].Call("metagame.clanHandler.setClanWarParticipation", "clanId", clanA, "participate", true);
      teamB[0].Call("metagame.clanHandler.setClanWarParticipation", "clanId", clanB, "participate", true);

      // Before its clan is marked ready, a member cannot join the lobby (403).
      Assert.Equal(403L, teamA[1].Call("metagame.battleHandler.joinSyncBattleLobby", "region", "europe")["code"]);
      Assert.True(Ok(teamA[0].Call("metagame.battleHandler.setSyncBattleParticipation", "ready", true)));
      teamB[0].Call("metagame.battleHandler.setSyncBattleParticipation", "ready", true);
      // Each clan's ready is pushed to both clans: the first update has only clan A ready, the second both.
      Pump(() => teamB[2].Pushes.Any(p => p.Key == "syncbattle.update"
        && p.Value["action"].DeserializeObject<HandlerResponses.UserProfile.ClanWarSyncBattleState>().joinStates.All(j => j.ready)));

      // All of A and two of B enter, then one of B leaves. No start push follows, so the start
      // waits until enough players from both clans are present.
      foreach (var p in teamA.Concat(teamB.Take(2))) Assert.True(Ok(p.Call("metagame.battleHandler.joinSyncBattleLobby", "region", "europe")));
      teamB[1].Call("metagame.battleHandler.leaveSyncBattleLobby");
      Assert.DoesNotContain(teamA[0].Pushes, p => p.Key == "syncBattle.start");
      // Rejoins without a region argument; with all three of B present the start push follows.
      teamB[1].Call("metagame.battleHandler.joinSyncBattleLobby");
      teamB[2].Call("metagame.battleHandler.joinSyncBattleLobby");

      Pump(() => teamA[0].Pushes.Any(p => p.Key == "syncBattle.start"));
      var start = teamA[0].Pushes.First(p => p.Key == "syncBattle.start").Value["action"].DeserializeObject<StartBattleController.StartSyncBattlejson>();
      Assert.Equal("127.0.0.1", start.room.host);
      Assert.Equal(7777, start.room.port);
      var war = teamA[0].Call("metagame.userHandler.getCurrentClanWar", "clanId", clanA)["clanWar"].DeserializeObject<HandlerResponses.UserProfile.ClanWar>();
      // Players are removed from the lobby once the battle starts.
      Assert.Empty(war.syncBattle.lobby.players);
    }

    [Fact]
    public void RankingsOrderPlayersAndClans()
    {
      var players = Enumerable.Range(0, 3).Select(i => Login()).ToList();
      var users = _server.State.Users;
      // Scores go directly into state: global order by TotalScore is players 1, 2, 0, and in the
      // league player 2's 9 beats player 1's 5.
      users[players[0].UserId].TotalScore = 10;
      users[players[1].UserId].TotalScore = 30;
      users[players[2].UserId].TotalScore = 20;
      users[players[1].UserId].LeagueScore = 5;
      users[players[2].UserId].LeagueScore = 9;
      var me = players[0];

      // Positions 0 to 1 return the top two, 30 then 20. The caller with 10 is third, and
      // positions come back as one-based strings.
      var global = me.Call("metagame.metagameHandler.getUsersBetweenPositionsInGlobalRanking", "from", 0, "to", 1).DeserializeObject<HandlerResponses.RankingWrapper>();
      Assert.Equal(new[] { players[1].PublicId, players[2].PublicId }, global.ranking.Values.Select(v => v.userId.ToString()));
      var mine = me.Call("metagame.userHandler.getUserPositionAndScoreInGlobalRanking", "userId", me.PublicId).DeserializeObject<HandlerResponses.RankingWrapper.UserInRank>();
      Assert.Equal("3", mine.position);

      var profile = me.Call("metagame.userHandler.getUser")["user"].DeserializeObject<HandlerResponses.UserProfile>();
      var league = me.Call("metagame.metagameHandler.getUsersBetweenPositionsInLeagueRanking", "league", profile.subLeague, "from", 0, "to", 99).DeserializeObject<HandlerResponses.RankingWrapper>();
      // League ranking entries are keyed by one-based position strings, so "1" is the highest
      // LeagueScore.
      Assert.Equal(players[2].PublicId, league.ranking["1"].userId.ToString());
      // The week is the third colon-separated part of subLeague; a week with no entry for the user
      // gives position "-1".
      int week = int.Parse(profile.subLeague.Split(':')[2]);
      Assert.Equal("-1", me.Call("metagame.userHandler.getUserPositionAndScoreInWeeklyRanking", "userId", me.PublicId, "week", week + 1)["position"]);
      var infos = me.Call("metagame.metagameHandler.getUsersBasicInfoForRankings", "users", new[] { players[1].PublicId }).DeserializeObject<HandlerResponses.RankingWrapper.PlayerInfosInRank>();
      Assert.Equal(users[players[1].UserId].Name, infos.users.Single().name);

      string first = CreateClan(players[0], "First", 0);
      string second = CreateClan(players[1], "Second", 0);
      // Raising medals directly puts Second above First, so First ranks 2.
      _server.State.Clans.All[second].Medals += 10;
      var top = me.Call("metagame.clanHandler.getTopClansByTrophies", "pageSize", 3, "page", 0).DeserializeObject<HandlerResponses.RankingWrapper.LegionInfos>();
      Assert.Equal(new[] { second, first }, top.clans.Select(c => c.clanId.ToString()));
      Assert.Equal(2, me.Call("metagame.clanHandler.getClanPositionInClansRanking", "clanId", first).DeserializeObject<HandlerResponses.RankingWrapper.LegionInfoInRank>().rank);
    }

    [Fact]
    public void ChatBrokerAdmitsPlayersByPrivateIdAndKeepsHistory()
    {
      var player = Login();
      // A client id ending in a random Guid rather than the player's UserId is refused. The test
      // waits a second, then checks the connection never came up.
      var refused = new MqttSession(_server, player.PublicId, "battletanks:" + Guid.NewGuid());
      Thread.Sleep(1000);
      Assert.False(refused.Client.IsConnected);

      // A client id of "battletanks:" plus the player's UserId is admitted.
      var chat = new MqttSession(_server, player.PublicId, "battletanks:" + player.UserId);
      Assert.True(chat.Connected.Wait(TimeSpan.FromSeconds(10)));
      string topic = "chat/battletanks/room/clanwar/" + Guid.NewGuid();
      var message = new JsonObject();
      message["type"] = 1;
      message["message"] = "hello @all";
      message["mentions"] = new JsonArray { player.PublicId };
      chat.Client.Publish(topic, message.ToString());
      // History is read over HTTP for the same topic and user id, at most 40 messages.
      string url = _server.HttpUrl + "/history/" + topic + "?userid=battletanks:" + player.UserId + "&limit=40";
      List<ChatController.ChatHistoryMessage> history = null;
      // Publishing is asynchronous, so the history is polled until the message shows up.
      Pump(() => (history = global::SimpleJson.SimpleJson.DeserializeObject<List<ChatController.ChatHistoryMessage>>(new HttpClient().GetStringAsync(url).Result)).Count > 0);
      var parsed = global::SimpleJson.SimpleJson.DeserializeObject<ChatController.ChatMessageObject>(history.Single().payload);
      Assert.Equal("hello @all", parsed.message);
      // The mentions stored with the message parse back to the one mentioned player.
      Assert.Equal(player.PublicId, MentionController.GetMentionsList(parsed.mentions).Single().ToString());
      chat.Client.Disconnect();
    }

    [Fact]
    public void BanListDropsExpiredBansOnLoad()
    {
      // Save writes both bans and a fresh list's Load reads them back, keeping only the ban whose
      // end is still ahead, so BannedIds holds just the running one.
      var bans = new PlayerBanList();
      UniqueId expired = UniqueId.Generate();
      UniqueId running = UniqueId.Generate();
      bans.Ban(expired, DateTime.UtcNow.AddMinutes(-1));
      bans.Ban(running, DateTime.UtcNow.AddHours(1));
      bans.Save();

      var loaded = new PlayerBanList();
      loaded.Load();
      Assert.Equal(new[] { running }, loaded.BannedIds);
      Assert.True(loaded.IsBanned(running));
      Assert.False(loaded.IsBanned(expired));
    }
  }
}
