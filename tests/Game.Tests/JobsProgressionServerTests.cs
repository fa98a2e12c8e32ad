/*
 * Drives the in-process server's metagame routes through a Pomelo session, as the client calls
 * them, for clan missions, check-in, the holiday event, the weekly league reset and tournaments.
 * xUnit makes a new instance for each test, so each test gets a fresh server fixture and one
 * created user. The server's clock reads the _now field, so a test moves server time by assigning
 * _now before its next call. Direct handler calls such as Contribute and MatchEnded put progress
 * on the server without playing a match. Dispose disconnects the client before it disposes the
 * fixture.
 */
using System;
using Server;
using Server.Handlers;
using SimpleJson;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // The server stand-in's progression routes, driven over Pomelo as the client sends them.
  public class JobsProgressionServerTests : IDisposable
  {
    /// <summary>
    /// A fixture that runs only the server. Each test instance builds its own, so no server state
    /// carries over between tests.
    /// </summary>
    private readonly GameFixture _game = GameFixture.ServerOnly(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 7777 });
    private readonly ServerStandIn _server;
    private readonly PomeloSession _pomelo;
    /// <summary>
    /// A fixed UTC start makes day and week boundaries fall at the same points in every run.
    /// </summary>
    private DateTime _now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

    public JobsProgressionServerTests()
    {
      _server = _game.Server;
      // The lambda reads the _now field on every call, so later assignments to _now move the
      // server's time.
      _server.State.Clock = () => _now;
      _pomelo = new PomeloSession(_server);
      _pomelo.CreateUser();
    }

    public void Dispose()
    {
      _pomelo.Client.disconnect();
      _game.Dispose();
    }

    /// <summary>
    /// The user is looked up on each access, so it always returns the record the server holds now.
    /// </summary>
    private Server.State.UserRecord User { get { return _server.State.Users[_pomelo.UserId]; } }

    [Fact]
    public void ClanMissionLevelsPayTheRewardQuadraticOnceFromTheClaimDay()
    {
      User.ClanId = "c1a40000-0000-4000-8000-00000000aaaa";
      // Contributing through the handler adds 165 progress to the clan's mission without a match.
      ClanMissionHandler.Contribute(_server.State, User, 165);
      var full = _pomelo.Call("metagame.metagameHandler.getFullClanMission", "publicId", User.PublicId, "clanId", User.ClanId);
      var mission = (JsonObject)full["clanMission"];
      Assert.Equal(165L, ((JsonObject)mission["mission"])["progress"]);
      Assert.Equal(165L, ((JsonObject)full["contributions"])[User.PublicId]);
      // The mission can't be claimed yet, and a claim request is refused with code 403.
      Assert.Equal(false, mission["canClaim"]);
      Assert.Equal(403L, _pomelo.Call("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId)["code"]);

      // Moving the clock forward to a later day opens the claim.
      _now = new DateTime(2026, 1, 11, 1, 0, 0, DateTimeKind.Utc);
      // Targets 100, 160, 240: 165 passes two levels, so the reward is 1·2²+5·2+10 = 24.
      var claimed = _pomelo.Call("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId, "hardCurrency", 0L);
      Assert.Equal(true, claimed["claimed"]);
      Assert.Equal(24, User.HardCurrency);
      // A second claim is refused, so the reward is paid once. A request for another clan's
      // mission is refused too.
      Assert.Equal(403L, _pomelo.Call("metagame.metagameHandler.claimClanMissionReward", "clanId", User.ClanId)["code"]);
      Assert.Equal(403L, _pomelo.Call("metagame.metagameHandler.getFullClanMission", "publicId", User.PublicId, "clanId", "c1a40000-0000-4000-8000-00000000bbbb")["code"]);
    }

    [Fact]
    public void CheckInPaysOneRewardPerDayAndCratesWaitForTheClaim()
    {
      // The first call of the day collects day 1's reward of 100 soft currency. A second call on
      // the same day returns no reward and credits nothing.
      var first = _pomelo.Call("metagame.storeHandler.getCheckInRewards");
      Assert.Equal(1L, first["rewardsCollected"]);
      Assert.Equal(100L, ((JsonObject)first["reward"])["softCurrency"]);
      Assert.Null(_pomelo.Call("metagame.storeHandler.getCheckInRewards")["reward"]);
      Assert.Equal(100, User.SoftCurrency);

      _now = _now.AddDays(1);
      _pomelo.Call("metagame.storeHandler.getCheckInRewards");
      // After day 2's check-in there is no crate waiting, so the chest claim is refused.
      Assert.Equal(403L, _pomelo.Call("metagame.userHandler.claimCheckInRewardChest")["code"]);
      _now = _now.AddDays(1);
      Assert.Equal(1L, ((JsonObject)_pomelo.Call("metagame.storeHandler.getCheckInRewards")["reward"])["bronzeCrate"]);
      // Day 3's bronze crate waits for the claim, which opens it into one reward. A repeat claim
      // finds nothing left.
      var rewards = (JsonArray)_pomelo.Call("metagame.userHandler.claimCheckInRewardChest")["rewards"];
      Assert.Single(rewards);
      Assert.Equal(403L, _pomelo.Call("metagame.userHandler.claimCheckInRewardChest")["code"]);

      // After ten more days the call pays nothing and the count stays at three.
      _now = _now.AddDays(10);
      var over = _pomelo.Call("metagame.storeHandler.getCheckInRewards");
      Assert.Null(over["reward"]);
      Assert.Equal(3L, over["rewardsCollected"]);
    }

    [Fact]
    public void HolidayBigRewardsFollowTheCheckInCount()
    {
      for (int day = 0; day < 2; day++, _now = _now.AddDays(1))
      {
        // Each call on a new day counts a holiday check-in; dayIndex follows the loop's day, 0 and
        // then 1.
        Assert.Equal((long)day, _pomelo.Call("metagame.storeHandler.getXmasEvent")["dayIndex"]);
      }
      // Two check-ins are not enough for the first big reward. The third call makes it collectable
      // under key "0".
      Assert.Equal(403L, _pomelo.Call("metagame.storeHandler.xmasEventCollectBigReward")["code"]);
      _pomelo.Call("metagame.storeHandler.getXmasEvent");
      var big = _pomelo.Call("metagame.storeHandler.xmasEventCollectBigReward");
      Assert.Equal("0", big["key"]);
      // The arrays are compared by their JSON text through JsonArrayText.
      Assert.Equal(new JsonArray { "0" }, (JsonArray)_pomelo.Call("metagame.storeHandler.getXmasEvent")["collectedRewards"], new JsonArrayText());
      // Day 3 gave a bronze crate and the big reward a gold one.
      Assert.Equal(2, ((JsonArray)_pomelo.Call("metagame.userHandler.claimXmasEventChest")["rewards"]).Count);
    }

    /// <summary>
    /// Compares arrays by their serialized text. The constant hash code puts every array in one
    /// bucket, so Equals decides every match.
    /// </summary>
    private class JsonArrayText : System.Collections.Generic.IEqualityComparer<JsonArray>
    {
      public bool Equals(JsonArray x, JsonArray y) { return x.ToString() == y.ToString(); }
      public int GetHashCode(JsonArray a) { return 0; }
    }

    [Fact]
    public void WeeklyResetRecordsThePositionAndMovesTheLeague()
    {
      // A second user with 50 points gives the player's 80 a lower-scored rival in the weekly
      // ranking.
      var other = _server.State.CreateUser();
      other.LeagueScore = 50;
      User.LeagueScore = 80;
      int week = User.LeagueWeek;
      // A week later getUser applies the weekly reset. The player moves to the next league id,
      // keeps the old one as previousLeague, and gets a sub-league ending in the new week number.
      _now = _now.AddDays(7);
      var user = (JsonObject)_pomelo.Call("metagame.userHandler.getUser")["user"];
      Assert.Equal("1ea90000-0000-4000-8000-000000000002", user["leagueId"]);
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", user["previousLeague"]);
      Assert.EndsWith(":" + (week + 1), (string)user["subLeague"]);

      // The closed week's ranking reports position and score as strings.
      var position = _pomelo.Call("metagame.userHandler.getUserPositionAndScoreInWeeklyRanking", "userId", User.PublicId, "week", (long)week);
      Assert.Equal("1", position["position"]);
      Assert.Equal("80", position["score"]);
      // Calling State.User for the other user applies its reset as well, and with the lower score
      // it stays in the first league id.
      _server.State.User(new System.Text.Json.Nodes.JsonObject { ["userId"] = other.Id });
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", other.LeagueId);

      // Another week with no new score moves the player back to the first league id.
      _now = _now.AddDays(7);
      Assert.Equal("1ea90000-0000-4000-8000-000000000001", ((JsonObject)_pomelo.Call("metagame.userHandler.getUser")["user"])["leagueId"]);
    }

    [Fact]
    public void TournamentEntryIsFreeOncePerIntervalThenPricedAndPaysAtTheEnd()
    {
      const string cup = "70c40000-0000-4000-8000-000000000001";
      // The first entry in the interval is free.
      var entered = _pomelo.Call("metagame.tournamentHandler.enterTournament", "publicId", User.PublicId, "tournamentId", cup);
      Assert.Equal(true, entered["isInTournament"]);
      // Entering again while already in the tournament is refused.
      Assert.Equal(403L, _pomelo.Call("metagame.tournamentHandler.enterTournament", "tournamentId", cup)["code"]);
      // Five wins end the run. Collecting then pays 500 soft currency and adds the tournament's
      // medal.
      for (int i = 0; i < 5; i++) TournamentHandler.MatchEnded(_server.State, User, cup, true);
      var rewards = (JsonObject)_pomelo.Call("metagame.tournamentHandler.collectTournamentReward", "tournamentId", cup)["chestRewards"];
      Assert.Equal(500L, rewards["softCurrency"]);
      Assert.Contains("3ed10000-0000-4000-8000-000000000001", User.Medals);

      // Once the free entry is used, entering with no diamonds is refused. With 25 diamonds the
      // paid entry costs 20 and leaves 5.
      Assert.Equal(403L, _pomelo.Call("metagame.tournamentHandler.enterTournament", "tournamentId", cup)["code"]);
      User.HardCurrency = 25;
      _pomelo.Call("metagame.tournamentHandler.enterTournament", "tournamentId", cup);
      Assert.Equal(5, User.HardCurrency);
      // Three losses end the run short of wins. The failure comes back as an error inside
      // chestRewards, not as a 403 code.
      for (int i = 0; i < 3; i++) TournamentHandler.MatchEnded(_server.State, User, cup, false);
      rewards = (JsonObject)_pomelo.Call("metagame.tournamentHandler.collectTournamentReward", "tournamentId", cup)["chestRewards"];
      Assert.Equal("not_enough_wins", rewards["error"]);
      // After collecting, the tournament no longer waits for the player to acknowledge its end.
      var list = (JsonArray)_pomelo.Call("metagame.tournamentHandler.getTournaments", "publicId", User.PublicId)["tournaments"];
      Assert.Equal(false, ((JsonObject)list[0])["pendingAcknowledgeEnd"]);
    }
  }
}
