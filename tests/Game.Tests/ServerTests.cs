/*
 * Drives the game server end to end over real sockets: the HTTP gate and metadata, Pomelo sessions
 * with requests, pushes, kicks and timeouts, and the metagame handlers for store, chests,
 * missions, powerups, clans and ranking. Login chains the gate, a handshake with the gate's access
 * token, user creation and a getUser check, and most tests start from it. Time-dependent tests
 * replace State.Clock with a closure over a local variable, so moving that variable forward moves
 * server time without waiting.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pomelo.DotNetClient;
using Server;
using SimpleJson;
using UnityEngine;
using Xunit;
using static Game.Tests.PomeloSession;

namespace Game.Tests
{
  public class ServerTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own server with a
    /// one-second heartbeat, disposed in Dispose.
    /// </summary>
    private readonly GameFixture _game = GameFixture.ServerOnly(new ServerOptions { HeartbeatSeconds = 1 });
    private readonly ServerStandIn _server;
    private readonly HttpClient _http = new HttpClient();

    public ServerTests()
    {
      _server = _game.Server;
    }

    public void Dispose()
    {
      _http.Dispose();
      _game.Dispose();
    }

    private JsonObject Gate(string version)
    {
      // Builds the gate query with fixed platform and user fields and varies only the version,
      // which decides the status the gate reports.
      return PomeloSession.Gate(_server, "v=" + version + "&platform=Android&build=1&user=abcd1234&locale=en&fiu=&adid=");
    }

    /// <summary>
    /// Returns a session that has passed the gate, completed the handshake with a fresh access
    /// token and created a user; getUser must echo that user's id, which is returned through
    /// userId.
    /// </summary>
    private PomeloSession Login(out string userId)
    {
      var c = new PomeloSession(_server.Host, _server.PomeloPort);
      Assert.Equal(NetWorkState.CONNECTED, c.Init);
      Assert.NotNull(c.Handshake((string)Gate("1.0")["accessToken"]));
      userId = c.CreateUser();
      Assert.Equal(userId, (string)((JsonObject)c.Call("metagame.userHandler.getUser")["user"])["id"]);
      return c;
    }

    /// <summary>
    /// Pumps until the framework task finishes, then fails with the task's exception text if it
    /// faulted, so a handler error shows in the test output instead of as a default result.
    /// </summary>
    private static T Await<T>(Framework.Task<T> task)
    {
      Pump(() => task.IsFinished);
      Assert.False(task.IsFaulted, task.Exception == null ? null : task.Exception.ToString());
      return task.Result;
    }

    [Fact]
    public void MetagameHandlerClientConnectsThroughTheGateCreatesAUserAndLoadsIt()
    {
      var go = new GameObject("App");
      var metagame = go.AddComponent<MetagameHandlerClient>();
      // FromJsonOverwrite sets only the named field, pointing the component's production gate URL
      // at this server and leaving the rest as built.
      JsonUtility.FromJsonOverwrite("{\"_productionGateUrl\":\"" + _server.GateUrl + "\"}", metagame);

      Assert.Equal(MetagameHandlerClient.ConnectionResult.Success, Await(metagame.Connect("abcd1234")));
      Assert.True(metagame.IsConnected);
      UniqueId userId = Await(metagame.CreateUser());
      HandlerResponses.UserProfile profile = Await(metagame.GetUserProfile(userId));

      // The profile is checked against the server's stored record, keyed by the id's string form.
      var stored = _server.State.Users[userId.ToString()];
      Assert.Equal(userId, profile.id);
      Assert.Equal(stored.PublicId, profile.publicId.ToString());
      Assert.Equal(stored.ActiveTankId, profile.activeTankId.ToString());
      Assert.True(profile.nextLeagueReset.HasValue);
      Assert.NotNull(profile.clanWarDate);

      _server.Kick(userId.ToString(), "kick");
      MetagameHandlerClient.DisconnectReason? reason = null;
      metagame.EventServerDisconnected += (r, data) => reason = r;
      Pump(() => reason.HasValue);
      // A server kick must surface as DisconnectReason.Kicked.
      Assert.Equal(MetagameHandlerClient.DisconnectReason.Kicked, reason);
    }

    [Fact]
    public void GateAnswersAddressesTokenAndVersionStatus()
    {
      var json = Gate("1.0");
      Assert.Equal("127.0.0.1", json["host"]);
      // SimpleJson parses integers as long, hence the casts.
      Assert.Equal((long)_server.PomeloPort, json["port"]);
      Assert.Equal((long)_server.HttpPort, json["httpPort"]);
      Assert.Equal("127.0.0.1:" + _server.MqttPort, json["chatUrl"]);
      Assert.Equal("ok", json["status"]);
      // Each gate call issues a new access token, and version 0.9 is told an update is available.
      Assert.NotEqual(json["accessToken"], Gate("1.0")["accessToken"]);
      Assert.Equal("update_available", Gate("0.9")["status"]);
    }

    [Fact]
    public void MetadataCarriesTheHashThatGetMetadataHashAnswers()
    {
      string userId;
      var c = Login(out userId);
      // The shasum from getMetadataHash must match the one in the HTTP metadata document, and the
      // same hash must resolve under /cdn/.
      var hash = (string)c.Request("metagame.metagameHandler.getMetadataHash", new JsonObject())["shasum"];
      var metadata = (JsonObject)global::SimpleJson.SimpleJson.DeserializeObject(_http.GetStringAsync(_server.HttpUrl + "/metadata").Result);
      Assert.Equal(hash, metadata["shasum"]);
      var catalogue = ExtensionMethods.DeserializeObject<HandlerResponses.Metagame>(metadata["metagameJson"]);
      Assert.Equal(3, catalogue.store.tank.Count);
      Assert.Equal(2, catalogue.store.tank.Values.First().upgrades.muzzle.Count);
      Assert.NotEmpty(catalogue.chests.order);
      Assert.Equal(HttpStatusCode.OK, _http.GetAsync(_server.HttpUrl + "/cdn/" + hash).Result.StatusCode);
    }

    [Fact]
    public void RequestsPushesAndErrorReplies()
    {
      string userId;
      var c = Login(out userId);
      JsonObject pushed = null;
      // The push handler is registered before Push runs. Push is expected to return 1, the single
      // session of this user.
      c.Client.on("clan.update", json => pushed = json);
      var data = new System.Text.Json.Nodes.JsonObject { ["clanId"] = "c1" };
      Assert.Equal(1, _server.Push(userId, "clan.update", data));
      Pump(() => pushed != null);
      Assert.Equal("c1", pushed["clanId"]);

      // An unknown route answers with code 404 and an error field.
      var error = c.Request("metagame.userHandler.noSuchRoute", new JsonObject());
      Assert.Equal(404L, error["code"]);
      Assert.True(error.ContainsKey("error"));
    }

    [Fact]
    public void HandshakeWithoutGateTokenIsRefused()
    {
      var c = new PomeloSession(_server.Host, _server.PomeloPort);
      // Handshake returns null for a token the gate did not issue, and the session then moves to
      // ERROR.
      Assert.Null(c.Handshake("not-a-token"));
      Pump(() => c.State == NetWorkState.ERROR);
    }

    [Fact]
    public void KickReportsKickedWithReasonAndFailsWaitingRequests()
    {
      string userId;
      var c = Login(out userId);
      // Kick is expected to return 1 for the one session. After the kick, the reason is available
      // in StateData and Request returns null.
      Assert.Equal(1, _server.Kick(userId, "kick"));
      Pump(() => c.State == NetWorkState.KICKED);
      Assert.Equal("kick", c.StateData["reason"]);
      Assert.Null(c.Request("metagame.metagameHandler.getServerDate", new JsonObject()));
    }

    [Fact]
    public void SecondLoginOfTheSameUserKicksTheFirstForAccountShare()
    {
      string userId;
      var first = Login(out userId);
      var second = new PomeloSession(_server.Host, _server.PomeloPort);
      // The second session gets its own token and asks for the same user id. That alone kicks the
      // first session with reason "account share", while the second stays connected.
      second.Handshake((string)Gate("1.0")["accessToken"]);
      second.Request("metagame.userHandler.getUser", Body(userId));
      Pump(() => first.State == NetWorkState.KICKED);
      Assert.Equal("account share", first.StateData["reason"]);
      Assert.Equal(NetWorkState.CONNECTED, second.State);
    }

    [Fact]
    public void UpgradeOrdersChargeTheCatalogueAndSkippingCostsHardCurrency()
    {
      var now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
      _server.State.Clock = () => now;
      string userId;
      var c = Login(out userId);
      c.Call("metagame.userHandler.finishTutorial");
      const string level1 = "ab000011-0000-4000-8000-000000000001";
      const string level2 = "ab000011-0000-4000-8000-000000000002";

      // A softCurrency figure that differs from the server's balance is rejected with a mismatch
      // error. Sending the real balance, 500, places the order.
      var stale = c.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", level1, "currencyType", "soft", "softCurrency", 9999L);
      Assert.Contains("mismatch", (string)stale["error"]);
      var order = c.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", level1, "currencyType", "soft", "softCurrency", 500L);
      // While the level-1 order is open, a level-2 order is refused with 403. Claiming the first
      // order reports hardCurrency 20, and claiming the second reports 17, so the second claim
      // cost 3 hard currency.
      Assert.Equal(403L, c.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", level2, "currencyType", "soft")["code"]);
      Assert.Equal(20L, c.Call("metagame.storeHandler.claimItem", "orderId", order["orderId"])["hardCurrency"]);

      order = c.Call("metagame.storeHandler.buyItem", "type", "upgrade", "itemId", level2, "currencyType", "soft");
      Assert.Equal(17L, c.Call("metagame.storeHandler.claimItem", "orderId", order["orderId"])["hardCurrency"]);
      var user = (JsonObject)c.Call("metagame.userHandler.getUser")["user"];
      // 500 minus the two upgrade prices, 150 and 300, leaves 50, and the first tank's muzzle ends
      // at level 2.
      Assert.Equal(500L - 150 - 300, user["softCurrency"]);
      Assert.Equal(2L, ((JsonObject)((JsonObject)((JsonArray)user["tanks"])[0])["partsLevels"])["muzzle"]);
    }

    [Fact]
    public void ChestsFillFreeSlotsAndOpenOneAtATimeWhenTheirTimeIsUp()
    {
      var now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
      _server.State.Clock = () => now;
      string userId;
      var c = Login(out userId);
      var user = _server.State.Users[userId];
      // GiveChest returns the slot index it filled, 0 to 3 in turn, and -1 once all four slots are
      // taken.
      for (int i = 0; i < 4; i++) Assert.Equal(i, Server.Handlers.ChestHandler.GiveChest(_server.State, user));
      Assert.Equal(-1, Server.Handlers.ChestHandler.GiveChest(_server.State, user));

      // Only one chest may be opening at a time, and an opening chest can't be opened early.
      // Moving the captured clock 900 seconds ahead is enough: the chest pays 50 to 100 soft
      // currency and slot 0 becomes empty.
      Assert.NotNull(c.Call("metagame.metagameHandler.startOpeningChest", "slotIndex", 0L)["chest"]);
      Assert.Equal(403L, c.Call("metagame.metagameHandler.startOpeningChest", "slotIndex", 1L)["code"]);
      Assert.Equal(403L, c.Call("metagame.metagameHandler.openChest", "slotIndex", 0L)["code"]);
      now = now.AddSeconds(900);
      var rewards = (JsonObject)c.Call("metagame.metagameHandler.openChest", "slotIndex", 0L)["chestRewards"];
      Assert.InRange((long)rewards["softCurrency"], 50L, 100L);
      Assert.Null(((JsonArray)c.Call("metagame.metagameHandler.getUserSlots")["chestSlots"])[0]);
    }

    [Fact]
    public void DailyMissionsRenewEachLocalDayAndPayOnceWhenDone()
    {
      // The server clock reads 22:30 UTC. tz 120 puts the user two hours ahead, past local
      // midnight, so the mission day is expected to start at 22:00 UTC.
      var now = new DateTime(2026, 1, 5, 22, 30, 0, DateTimeKind.Utc);
      _server.State.Clock = () => now;
      string userId;
      var c = Login(out userId);
      var daily = (JsonObject)c.Call("metagame.metagameHandler.getMissions", "tz", 120L)["dailyMissions"];
      Assert.Equal("2026-01-05T22:00:00.000Z", daily["lastUpdate"]);
      var mission = _server.State.Users[userId].DailyMissions[0];
      // An unfinished mission is refused with 403. Setting Progress to TargetValue on the stored
      // record makes it claimable and pays 5 hard currency, and a second claim is refused.
      Assert.Equal(403L, c.Call("metagame.metagameHandler.claimDailyMissionReward", "dmId", mission.MissionId)["code"]);

      mission.Progress = mission.TargetValue;
      var claimed = c.Call("metagame.metagameHandler.claimDailyMissionReward", "dmId", mission.MissionId);
      Assert.Equal(true, ((JsonObject)((JsonObject)claimed["missions"])[mission.MissionId])["rewardCollected"]);
      Assert.Equal(5, _server.State.Users[userId].HardCurrency);
      Assert.Equal(403L, c.Call("metagame.metagameHandler.claimDailyMissionReward", "dmId", mission.MissionId)["code"]);

      // A day later lastUpdate moves by 24 hours and the same mission is listed again with
      // rewardCollected false.
      now = now.AddHours(24);
      daily = (JsonObject)c.Call("metagame.metagameHandler.getMissions", "tz", 120L)["dailyMissions"];
      Assert.Equal("2026-01-06T22:00:00.000Z", daily["lastUpdate"]);
      Assert.Equal(false, ((JsonObject)((JsonObject)daily["missions"])[mission.MissionId])["rewardCollected"]);
    }

    [Fact]
    public void PowerupShopPricesGrowWithEachBuyUpToTheLimit()
    {
      string userId;
      var c = Login(out userId);
      var user = _server.State.Users[userId];
      // The five Rare buys cost 200, 400, 800, 1600 and 3200, doubling each time and totalling
      // 6200. The sixth buy is refused with 403, and isNew is true only on the first shop fetch.
      user.SoftCurrency = 10000;
      var shop = (JsonObject)c.Call("metagame.storeHandler.getPowerupShop");
      Assert.Equal(true, shop["isNew"]);
      var rare = (JsonObject)((JsonArray)((JsonObject)shop["shop"])["powerups"]).Cast<JsonObject>().First(p => (string)p["rarity"] == "Rare");
      for (int i = 0; i < 5; i++) c.Call("metagame.storeHandler.buyPowerup", "powerupId", rare["id"]);
      Assert.Equal(10000 - (200 + 400 + 800 + 1600 + 3200), user.SoftCurrency);
      Assert.Equal(403L, c.Call("metagame.storeHandler.buyPowerup", "powerupId", rare["id"])["code"]);
      Assert.Equal(false, c.Call("metagame.storeHandler.getPowerupShop")["isNew"]);
    }

    [Fact]
    public void ClansTakeMembersByTypeAndHandOverCommand()
    {
      string a, b;
      var first = Login(out a);
      var second = Login(out b);
      // Clan type 0 admits an applicant at once: the second user appears in the approved list, and
      // the founder receives a clan.update push.
      var open = (string)first.Call("metagame.clanHandler.createClan", "name", "Steel", "clanType", 0L)["clanId"];
      JsonObject pushed = null;
      first.Client.on("clan.update", json => pushed = json);

      second.Call("metagame.clanHandler.applyForMembership", "clanId", open);
      Pump(() => pushed != null);
      var approved = (JsonArray)((JsonObject)second.Call("metagame.clanHandler.getUserClans")["clans"])["approved"];
      Assert.Equal(open, ((JsonObject)approved[0])["clanId"]);

      // After the founder leaves, the roster holds only the remaining member, at level 5.
      first.Call("metagame.clanHandler.leaveClan", "clanId", open);
      var roster = (JsonArray)first.Call("metagame.clanHandler.getClan", "clanId", open)["roster"];
      Assert.Equal(5L, ((JsonObject)Assert.Single(roster))["level"]);

      var closedId = (string)first.Call("metagame.clanHandler.createClan", "name", "Lead", "clanType", 2L)["clanId"];
      second.Call("metagame.clanHandler.leaveClan", "clanId", open);
      // Applying to a clan of type 2 is refused with 403.
      Assert.Equal(403L, second.Call("metagame.clanHandler.applyForMembership", "clanId", closedId)["code"]);
    }

    [Fact]
    public void GlobalRankingOrdersUsersByScore()
    {
      string userId;
      var c = Login(out userId);
      // Scores 50, 300 and 120 rank as 300, 120, 50. The range 0 to 1 comes back keyed "1" and "2"
      // with scores as strings, and the user with 50 is at position "3".
      var users = new[] { _server.State.Users[userId], _server.State.CreateUser(), _server.State.CreateUser() };
      users[0].TotalScore = 50;
      users[1].TotalScore = 300;
      users[2].TotalScore = 120;
      var ranking = (JsonObject)c.Call("metagame.metagameHandler.getUsersBetweenPositionsInGlobalRanking", "from", 0L, "to", 1L)["ranking"];
      Assert.Equal(2, ranking.Count);
      Assert.Equal(users[1].PublicId, ((JsonObject)ranking["1"])["userId"]);
      Assert.Equal("120", ((JsonObject)ranking["2"])["score"]);
      Assert.Equal("3", c.Request("metagame.userHandler.getUserPositionAndScoreInGlobalRanking", Body(users[0].PublicId))["position"]);
    }

    [Fact]
    public void SilentServerTimesOut()
    {
      // A hand-written server on an OS-chosen port answers the handshake with a one-second
      // heartbeat and then sends nothing. The session must reach TIMEOUT before the thread closes
      // the socket after 5 seconds.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var serverSide = new Thread(() =>
      {
        using (var tcp = listener.AcceptTcpClient())
        {
          var stream = tcp.GetStream();
          Server.Pomelo.PackageKind kind;
          // Reads the client's handshake package and ignores its content.
          Server.Pomelo.PomeloWire.ReadPackage(stream, out kind);
          byte[] reply = Server.Pomelo.PomeloWire.EncodePackage(Server.Pomelo.PackageKind.Handshake, Encoding.UTF8.GetBytes("{\"code\":200,\"sys\":{\"heartbeat\":1}}"));
          stream.Write(reply, 0, reply.Length);
          Thread.Sleep(5000);
        }
      });
      serverSide.Start();
      var c = new PomeloSession("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
      Assert.NotNull(c.Handshake("t"));
      Pump(() => c.State == NetWorkState.TIMEOUT);
      listener.Stop();
    }

    [Fact]
    public void SslUsesTheCertificateCallback()
    {
      using (var ssl = new ServerStandIn(new ServerOptions { Ssl = true }))
      {
        ssl.Start();
        var gate = PomeloSession.Gate(ssl, "v=1");
        // The gate of an SSL-enabled server reports ssl as true.
        Assert.Equal(true, gate["ssl"]);
        byte[] expectedKey = ssl.Certificate.GetPublicKey();

        // The validation callback accepts only the server's own certificate, matched by public key
        // bytes. A callback that always returns false makes Init report ERROR.
        var trusted = new PomeloSession(ssl.Host, ssl.PomeloPort, (s, cert, chain, errors) => StructuralEquals(cert.GetPublicKey(), expectedKey));
        Assert.Equal(NetWorkState.CONNECTED, trusted.Init);
        Assert.NotNull(trusted.Handshake((string)gate["accessToken"]));
        Assert.True(trusted.Request("metagame.metagameHandler.getServerDate", new JsonObject()).ContainsKey("date"));

        Assert.Equal(NetWorkState.ERROR, new PomeloSession(ssl.Host, ssl.PomeloPort, (s, cert, chain, errors) => false).Init);
      }
    }

    private static bool StructuralEquals(byte[] a, byte[] b)
    {
      // Compares the arrays element by element, since Equals on byte[] compares references.
      return ((System.Collections.IStructuralEquatable)a).Equals(b, System.Collections.StructuralComparisons.StructuralEqualityComparer);
    }
  }
}
