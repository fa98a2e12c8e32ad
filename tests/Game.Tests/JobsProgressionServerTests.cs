using System;
using System.IO;
using Pomelo.DotNetClient;
using Server;
using Server.Handlers;
using SimpleJson;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // The server stand-in's progression routes (jobs 23-26, 29), driven over Pomelo as the client sends them.
  public class JobsProgressionServerTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs15-server-" + Guid.NewGuid().ToString("N"));
    private readonly ServerStandIn _server;
    private readonly PomeloClient _client = new PomeloClient();
    private DateTime _now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
    private string _userId;

    public JobsProgressionServerTests()
    {
      Directory.CreateDirectory(_folder);
      Engine.Initialize(_folder);
      _server = new ServerStandIn(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 7777 });
      _server.Start();
      _server.State.Clock = () => _now;
      bool? init = null;
      _client.initClient(_server.Host, _server.PomeloPort, false, null, s => init = true);
      Pump(() => init.HasValue);
      var token = new System.Net.Http.HttpClient().GetStringAsync(_server.GateUrl + "/?v=1.0").Result;
      var user = new JsonObject();
      user["accessToken"] = ((JsonObject)global::SimpleJson.SimpleJson.DeserializeObject(token))["accessToken"];
      bool done = false;
      _client.connect(user, json => done = true);
      Pump(() => done);
      _userId = (string)Request("metagame.userHandler.createUser")["userId"];
    }

    public void Dispose()
    {
      _client.disconnect();
      _server.Stop();
      Engine.Reset();
      Directory.Delete(_folder, true);
    }

    private static void Pump(Func<bool> condition)
    {
      Engine.RunRealtime(10f, condition);
      Assert.True(condition());
    }

    private JsonObject Request(string route, params object[] pairs)
    {
      var body = new JsonObject();
      if (_userId != null) body["userId"] = _userId;
      for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
      JsonObject answer = null;
      _client.request(route, body, json => answer = json);
      Pump(() => answer != null);
      return answer;
    }

    private Server.State.UserRecord User { get { return _server.State.Users[_userId]; } }

    [Fact]
    public void ClanMissionLevelsPayTheRewardQuadraticOnceFromTheClaimDay()
    {
      User.ClanId = "c1a40000-0000-4000-8000-00000000aaaa";
      ClanMissionHandler.Contribute(_server.State, User, 165);
      var full = Request("metagame.metagameHandler.getFullClanMission", "publicId", User.PublicId, "clanId", User.ClanId);
      var mission = (JsonObject)full["clanMission"];
      Assert.Equal(165L, ((JsonObject)mission["mission"])["progress"]);
      Assert.Equal(165L, ((JsonObject)full["contributions"])[User.PublicId]);
      Assert.Equal(false, mission["canClaim"]);
      Assert.Equal(403L, Request("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId)["code"]);

      _now = new DateTime(2026, 1, 11, 1, 0, 0, DateTimeKind.Utc);
      // Targets 100, 160, 240: 165 passes two levels, so the reward is 1·2²+5·2+10 = 24.
      var claimed = Request("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId, "hardCurrency", 0L);
      Assert.Equal(true, claimed["claimed"]);
      Assert.Equal(24, User.HardCurrency);
      Assert.Equal(403L, Request("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId)["code"]);
      Assert.Equal(403L, Request("metagame.metagameHandler.getFullClanMission", "publicId", User.PublicId, "clanId", "c1a40000-0000-4000-8000-00000000bbbb")["code"]);
    }

    [Fact]
    public void CheckInPaysOneRewardPerDayAndCratesWaitForTheClaim()
    {
      var first = Request("metagame.storeHandler.getCheckInRewards");
      Assert.Equal(1L, first["rewardsCollected"]);
      Assert.Equal(100L, ((JsonObject)first["reward"])["softCurrency"]);
      Assert.Null(Request("metagame.storeHandler.getCheckInRewards")["reward"]);
      Assert.Equal(100, User.SoftCurrency);

      _now = _now.AddDays(1);
      Request("metagame.storeHandler.getCheckInRewards");
      Assert.Equal(403L, Request("metagame.userHandler.claimCheckInRewardChest")["code"]);
      _now = _now.AddDays(1);
      Assert.Equal(1L, ((JsonObject)Request("metagame.storeHandler.getCheckInRewards")["reward"])["bronzeCrate"]);
      var rewards = (JsonArray)Request("metagame.userHandler.claimCheckInRewardChest")["rewards"];
      Assert.Single(rewards);
      Assert.Equal(403L, Request("metagame.userHandler.claimCheckInRewardChest")["code"]);

      _now = _now.AddDays(10);
      var over = Request("metagame.storeHandler.getCheckInRewards");
      Assert.Null(over["reward"]);
      Assert.Equal(3L, over["rewardsCollected"]);
    }

    [Fact]
    public void HolidayBigRewardsFollowTheCheckInCount()
    {
      for (int day = 0; day < 2; day++, _now = _now.AddDays(1))
      {
        Assert.Equal((long)day, Request("metagame.storeHandler.getXmasEvent")["dayIndex"]);
      }
      Assert.Equal(403L, Request("metagame.storeHandler.xmasEventCollectBigReward")["code"]);
      Request("metagame.storeHandler.getXmasEvent");
      var big = Request("metagame.storeHandler.xmasEventCollectBigReward");
      Assert.Equal("0", big["key"]);
      Assert.Equal(new JsonArray { "0" }, (JsonArray)Request("metagame.storeHandler.getXmasEvent")["collectedRewards"], new JsonArrayText());
      // Day 3 gave a bronze crate and the big reward a gold one.
      Assert.Equal(2, ((JsonArray)Request("metagame.userHandler.claimXmasEventChest")["rewards"]).Count);
    }

    private class JsonArrayText : System.Collections.Generic.IEqualityComparer<JsonArray>
    {
      public bool Equals(JsonArray x, JsonArray y) { return x.ToString() == y.ToString(); }
      public int GetHashCode(JsonArray a) { return 0; }
    }

    [Fact]
    public void WeeklyResetRecordsThePositionAndMovesTheLeague()
    {
      var other = _server.State.CreateUser();
      other.LeagueScore = 50;
      User.LeagueScore = 80;
      int week = User.LeagueWeek;
      _now = _now.AddDays(7);
      var user = (JsonObject)Request("metagame.userHandler.getUser")["user"];
      Assert.Equal("1ea90000-0000-4000-8000-000000000002", user["leagueId"]);
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", user["previousLeague"]);
      Assert.EndsWith(":" + (week + 1), (string)user["subLeague"]);

      var position = Request("metagame.userHandler.getUserPositionAndScoreInWeeklyRanking", "userId", User.PublicId, "week", (long)week);
      Assert.Equal("1", position["position"]);
      Assert.Equal("80", position["score"]);
      _server.State.User(new System.Text.Json.Nodes.JsonObject { ["userId"] = other.Id });
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", other.LeagueId);

      _now = _now.AddDays(7);
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", ((JsonObject)Request("metagame.userHandler.getUser")["user"])["leagueId"]);
    }

    [Fact]
    public void TournamentEntryIsFreeOncePerIntervalThenPricedAndPaysAtTheEnd()
    {
      const string cup = "70c40000-0000-4000-8000-000000000001";
      var entered = Request("metagame.tournamentHandler.enterTournament", "publicId", User.PublicId, "tournamentId", cup);
      Assert.Equal(true, entered["isInTournament"]);
      Assert.Equal(403L, Request("metagame.tournamentHandler.enterTournament", "tournamentId", cup)["code"]);
      for (int i = 0; i < 5; i++) TournamentHandler.MatchEnded(_server.State, User, cup, true);
      var rewards = (JsonObject)Request("metagame.tournamentHandler.collectTournamentReward", "tournamentId", cup)["chestRewards"];
      Assert.Equal(500L, rewards["softCurrency"]);
      Assert.Contains("3ed10000-0000-4000-8000-000000000001", User.Medals);

      Assert.Equal(403L, Request("metagame.tournamentHandler.enterTournament", "tournamentId", cup)["code"]);
      User.HardCurrency = 25;
      Request("metagame.tournamentHandler.enterTournament", "tournamentId", cup);
      Assert.Equal(5, User.HardCurrency);
      for (int i = 0; i < 3; i++) TournamentHandler.MatchEnded(_server.State, User, cup, false);
      rewards = (JsonObject)Request("metagame.tournamentHandler.collectTournamentReward", "tournamentId", cup)["chestRewards"];
      Assert.Equal("not_enough_wins", rewards["error"]);
      var list = (JsonArray)Request("metagame.tournamentHandler.getTournaments", "publicId", User.PublicId)["tournaments"];
      Assert.Equal(false, ((JsonObject)list[0])["pendingAcknowledgeEnd"]);
    }
  }
}
