using System;
using System.IO;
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

namespace Game.Tests
{
  public class ServerTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ServerStandIn _server;
    private readonly HttpClient _http = new HttpClient();

    public ServerTests()
    {
      Directory.CreateDirectory(_folder);
      Engine.Initialize(_folder, typeof(MetagameHandlerClient).Assembly);
      _server = new ServerStandIn(new ServerOptions { HeartbeatSeconds = 1 });
      _server.Start();
    }

    public void Dispose()
    {
      _server.Stop();
      _http.Dispose();
      Engine.Reset();
      Directory.Delete(_folder, true);
    }

    private JsonObject Gate(string version)
    {
      string text = _http.GetStringAsync(_server.GateUrl + "/?v=" + version + "&platform=Android&build=1&user=abcd1234&locale=en&fiu=&adid=").Result;
      return (JsonObject)global::SimpleJson.SimpleJson.DeserializeObject(text);
    }

    private static void Pump(Func<bool> condition)
    {
      Engine.RunRealtime(10f, condition);
      Assert.True(condition());
    }

    private class Connection
    {
      public PomeloClient Client = new PomeloClient();
      public NetWorkState State;
      public JsonObject StateData;
      public NetWorkState? Init;
    }

    private Connection Open()
    {
      var c = new Connection();
      c.Client.NetWorkStateChangedEvent += (state, data) => { c.State = state; c.StateData = data; };
      c.Client.initClient(_server.Host, _server.PomeloPort, false, null, state => c.Init = state);
      Pump(() => c.Init.HasValue);
      return c;
    }

    private delegate bool RemoteCertificateCheck(System.Security.Cryptography.X509Certificates.X509Certificate certificate);

    private JsonObject Handshake(Connection c, string token)
    {
      var user = new JsonObject();
      user["accessToken"] = token;
      JsonObject answer = null;
      bool done = false;
      c.Client.connect(user, json => { answer = json; done = true; });
      Pump(() => done);
      return answer;
    }

    private static JsonObject Request(Connection c, string route, JsonObject body)
    {
      JsonObject answer = null;
      bool done = false;
      c.Client.request(route, body, json => { answer = json; done = true; });
      Pump(() => done);
      return answer;
    }

    private Connection Login(out string userId)
    {
      var c = Open();
      Assert.Equal(NetWorkState.CONNECTED, c.Init);
      Assert.NotNull(Handshake(c, (string)Gate("1.0")["accessToken"]));
      userId = (string)Request(c, "metagame.userHandler.createUser", new JsonObject())["userId"];
      var body = new JsonObject();
      body["userId"] = userId;
      Assert.Equal(userId, (string)((JsonObject)Request(c, "metagame.userHandler.getUser", body)["user"])["id"]);
      return c;
    }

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
      JsonUtility.FromJsonOverwrite("{\"_productionGateUrl\":\"" + _server.GateUrl + "\"}", metagame);

      Assert.Equal(MetagameHandlerClient.ConnectionResult.Success, Await(metagame.Connect("abcd1234")));
      Assert.True(metagame.IsConnected);
      UniqueId userId = Await(metagame.CreateUser());
      HandlerResponses.UserProfile profile = Await(metagame.GetUserProfile(userId));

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
      Assert.Equal(MetagameHandlerClient.DisconnectReason.Kicked, reason);
    }

    [Fact]
    public void GateAnswersAddressesTokenAndVersionStatus()
    {
      var json = Gate("1.0");
      Assert.Equal("127.0.0.1", json["host"]);
      Assert.Equal((long)_server.PomeloPort, json["port"]);
      Assert.Equal((long)_server.HttpPort, json["httpPort"]);
      Assert.Equal("127.0.0.1:" + _server.MqttPort, json["chatUrl"]);
      Assert.Equal("ok", json["status"]);
      Assert.NotEqual(json["accessToken"], Gate("1.0")["accessToken"]);
      Assert.Equal("update_available", Gate("0.9")["status"]);
    }

    [Fact]
    public void MetadataCarriesTheHashThatGetMetadataHashAnswers()
    {
      string userId;
      var c = Login(out userId);
      var hash = (string)Request(c, "metagame.metagameHandler.getMetadataHash", new JsonObject())["shasum"];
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
      c.Client.on("clan.update", json => pushed = json);
      var data = new System.Text.Json.Nodes.JsonObject { ["clanId"] = "c1" };
      Assert.Equal(1, _server.Push(userId, "clan.update", data));
      Pump(() => pushed != null);
      Assert.Equal("c1", pushed["clanId"]);

      var error = Request(c, "metagame.userHandler.noSuchRoute", new JsonObject());
      Assert.Equal(404L, error["code"]);
      Assert.True(error.ContainsKey("error"));
    }

    [Fact]
    public void HandshakeWithoutGateTokenIsRefused()
    {
      var c = Open();
      Assert.Null(Handshake(c, "not-a-token"));
      Pump(() => c.State == NetWorkState.ERROR);
    }

    [Fact]
    public void KickReportsKickedWithReasonAndFailsWaitingRequests()
    {
      string userId;
      var c = Login(out userId);
      Assert.Equal(1, _server.Kick(userId, "kick"));
      Pump(() => c.State == NetWorkState.KICKED);
      Assert.Equal("kick", c.StateData["reason"]);
      Assert.Null(Request(c, "metagame.metagameHandler.getServerDate", new JsonObject()));
    }

    [Fact]
    public void SecondLoginOfTheSameUserKicksTheFirstForAccountShare()
    {
      string userId;
      var first = Login(out userId);
      var second = Open();
      Handshake(second, (string)Gate("1.0")["accessToken"]);
      var body = new JsonObject();
      body["userId"] = userId;
      Request(second, "metagame.userHandler.getUser", body);
      Pump(() => first.State == NetWorkState.KICKED);
      Assert.Equal("account share", first.StateData["reason"]);
      Assert.Equal(NetWorkState.CONNECTED, second.State);
    }

    private static JsonObject Body(string userId, params object[] pairs)
    {
      var body = new JsonObject();
      body["userId"] = userId;
      for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
      return body;
    }

    [Fact]
    public void UpgradeOrdersChargeTheCatalogueAndSkippingCostsHardCurrency()
    {
      var now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
      _server.State.Clock = () => now;
      string userId;
      var c = Login(out userId);
      Request(c, "metagame.userHandler.finishTutorial", Body(userId));
      const string level1 = "ab000011-0000-4000-8000-000000000001";
      const string level2 = "ab000011-0000-4000-8000-000000000002";

      var stale = Request(c, "metagame.storeHandler.buyItem", Body(userId, "type", "upgrade", "itemId", level1, "currencyType", "soft", "softCurrency", 9999L));
      Assert.Contains("mismatch", (string)stale["error"]);
      var order = Request(c, "metagame.storeHandler.buyItem", Body(userId, "type", "upgrade", "itemId", level1, "currencyType", "soft", "softCurrency", 500L));
      Assert.Equal(403L, Request(c, "metagame.storeHandler.buyItem", Body(userId, "type", "upgrade", "itemId", level2, "currencyType", "soft"))["code"]);
      Assert.Equal(20L, Request(c, "metagame.storeHandler.claimItem", Body(userId, "orderId", order["orderId"]))["hardCurrency"]);

      order = Request(c, "metagame.storeHandler.buyItem", Body(userId, "type", "upgrade", "itemId", level2, "currencyType", "soft"));
      Assert.Equal(17L, Request(c, "metagame.storeHandler.claimItem", Body(userId, "orderId", order["orderId"]))["hardCurrency"]);
      var user = (JsonObject)Request(c, "metagame.userHandler.getUser", Body(userId))["user"];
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
      for (int i = 0; i < 4; i++) Assert.Equal(i, Server.Handlers.ChestHandler.GiveChest(_server.State, user));
      Assert.Equal(-1, Server.Handlers.ChestHandler.GiveChest(_server.State, user));

      Assert.NotNull(Request(c, "metagame.metagameHandler.startOpeningChest", Body(userId, "slotIndex", 0L))["chest"]);
      Assert.Equal(403L, Request(c, "metagame.metagameHandler.startOpeningChest", Body(userId, "slotIndex", 1L))["code"]);
      Assert.Equal(403L, Request(c, "metagame.metagameHandler.openChest", Body(userId, "slotIndex", 0L))["code"]);
      now = now.AddSeconds(900);
      var rewards = (JsonObject)Request(c, "metagame.metagameHandler.openChest", Body(userId, "slotIndex", 0L))["chestRewards"];
      Assert.InRange((long)rewards["softCurrency"], 50L, 100L);
      Assert.Null(((JsonArray)Request(c, "metagame.metagameHandler.getUserSlots", Body(userId))["chestSlots"])[0]);
    }

    [Fact]
    public void DailyMissionsRenewEachLocalDayAndPayOnceWhenDone()
    {
      var now = new DateTime(2026, 1, 5, 22, 30, 0, DateTimeKind.Utc);
      _server.State.Clock = () => now;
      string userId;
      var c = Login(out userId);
      var daily = (JsonObject)Request(c, "metagame.metagameHandler.getMissions", Body(userId, "tz", 120L))["dailyMissions"];
      Assert.Equal("2026-01-05T22:00:00.000Z", daily["lastUpdate"]);
      var mission = _server.State.Users[userId].DailyMissions[0];
      Assert.Equal(403L, Request(c, "metagame.metagameHandler.claimDailyMissionReward", Body(userId, "dmId", mission.MissionId))["code"]);

      mission.Progress = mission.TargetValue;
      var claimed = Request(c, "metagame.metagameHandler.claimDailyMissionReward", Body(userId, "dmId", mission.MissionId));
      Assert.Equal(true, ((JsonObject)((JsonObject)claimed["missions"])[mission.MissionId])["rewardCollected"]);
      Assert.Equal(5, _server.State.Users[userId].HardCurrency);
      Assert.Equal(403L, Request(c, "metagame.metagameHandler.claimDailyMissionReward", Body(userId, "dmId", mission.MissionId))["code"]);

      now = now.AddHours(24);
      daily = (JsonObject)Request(c, "metagame.metagameHandler.getMissions", Body(userId, "tz", 120L))["dailyMissions"];
      Assert.Equal("2026-01-06T22:00:00.000Z", daily["lastUpdate"]);
      Assert.Equal(false, ((JsonObject)((JsonObject)daily["missions"])[mission.MissionId])["rewardCollected"]);
    }

    [Fact]
    public void PowerupShopPricesGrowWithEachBuyUpToTheLimit()
    {
      string userId;
      var c = Login(out userId);
      var user = _server.State.Users[userId];
      user.SoftCurrency = 10000;
      var shop = (JsonObject)Request(c, "metagame.storeHandler.getPowerupShop", Body(userId));
      Assert.Equal(true, shop["isNew"]);
      var rare = (JsonObject)((JsonArray)((JsonObject)shop["shop"])["powerups"]).Cast<JsonObject>().Single(p => (string)p["rarity"] == "Rare");
      for (int i = 0; i < 5; i++) Request(c, "metagame.storeHandler.buyPowerup", Body(userId, "powerupId", rare["id"]));
      Assert.Equal(10000 - (200 + 400 + 800 + 1600 + 3200), user.SoftCurrency);
      Assert.Equal(403L, Request(c, "metagame.storeHandler.buyPowerup", Body(userId, "powerupId", rare["id"]))["code"]);
      Assert.Equal(false, Request(c, "metagame.storeHandler.getPowerupShop", Body(userId))["isNew"]);
    }

    [Fact]
    public void ClansTakeMembersByTypeAndHandOverCommand()
    {
      string a, b;
      var first = Login(out a);
      var second = Login(out b);
      var open = (string)Request(first, "metagame.clanHandler.createClan", Body(a, "name", "Steel", "clanType", 0L))["clanId"];
      JsonObject pushed = null;
      first.Client.on("clan.update", json => pushed = json);

      Request(second, "metagame.clanHandler.applyForMembership", Body(b, "clanId", open));
      Pump(() => pushed != null);
      var approved = (JsonArray)((JsonObject)Request(second, "metagame.clanHandler.getUserClans", Body(b))["clans"])["approved"];
      Assert.Equal(open, ((JsonObject)approved[0])["clanId"]);

      Request(first, "metagame.clanHandler.leaveClan", Body(a, "clanId", open));
      var roster = (JsonArray)Request(first, "metagame.clanHandler.getClan", Body(a, "clanId", open))["roster"];
      Assert.Equal(5L, ((JsonObject)Assert.Single(roster))["level"]);

      var closedId = (string)Request(first, "metagame.clanHandler.createClan", Body(a, "name", "Lead", "clanType", 2L))["clanId"];
      Request(second, "metagame.clanHandler.leaveClan", Body(b, "clanId", open));
      Assert.Equal(403L, Request(second, "metagame.clanHandler.applyForMembership", Body(b, "clanId", closedId))["code"]);
    }

    [Fact]
    public void GlobalRankingOrdersUsersByScore()
    {
      string userId;
      var c = Login(out userId);
      var users = new[] { _server.State.Users[userId], _server.State.CreateUser(), _server.State.CreateUser() };
      users[0].TotalScore = 50;
      users[1].TotalScore = 300;
      users[2].TotalScore = 120;
      var ranking = (JsonObject)Request(c, "metagame.metagameHandler.getUsersBetweenPositionsInGlobalRanking", Body(userId, "from", 0L, "to", 1L))["ranking"];
      Assert.Equal(2, ranking.Count);
      Assert.Equal(users[1].PublicId, ((JsonObject)ranking["1"])["userId"]);
      Assert.Equal("120", ((JsonObject)ranking["2"])["score"]);
      Assert.Equal("3", Request(c, "metagame.userHandler.getUserPositionAndScoreInGlobalRanking", Body(users[0].PublicId))["position"]);
    }

    [Fact]
    public void SilentServerTimesOut()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var serverSide = new Thread(() =>
      {
        using (var tcp = listener.AcceptTcpClient())
        {
          var stream = tcp.GetStream();
          Server.Pomelo.PackageKind kind;
          Server.Pomelo.PomeloWire.ReadPackage(stream, out kind);
          byte[] reply = Server.Pomelo.PomeloWire.EncodePackage(Server.Pomelo.PackageKind.Handshake, Encoding.UTF8.GetBytes("{\"code\":200,\"sys\":{\"heartbeat\":1}}"));
          stream.Write(reply, 0, reply.Length);
          Thread.Sleep(5000);
        }
      });
      serverSide.Start();
      var c = new Connection();
      c.Client.NetWorkStateChangedEvent += (state, data) => c.State = state;
      c.Client.initClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, null, state => c.Init = state);
      Pump(() => c.Init.HasValue);
      Assert.NotNull(Handshake(c, "t"));
      Pump(() => c.State == NetWorkState.TIMEOUT);
      listener.Stop();
    }

    [Fact]
    public void SslUsesTheCertificateCallback()
    {
      using (var ssl = new ServerStandIn(new ServerOptions { Ssl = true }))
      {
        ssl.Start();
        var gate = (JsonObject)global::SimpleJson.SimpleJson.DeserializeObject(_http.GetStringAsync(ssl.GateUrl + "/?v=1").Result);
        Assert.Equal(true, gate["ssl"]);
        byte[] expectedKey = ssl.Certificate.GetPublicKey();

        var trusted = OpenSsl(ssl, cert => StructuralEquals(cert.GetPublicKey(), expectedKey));
        Assert.Equal(NetWorkState.CONNECTED, trusted.Init);
        Assert.NotNull(Handshake(trusted, (string)gate["accessToken"]));
        Assert.True(Request(trusted, "metagame.metagameHandler.getServerDate", new JsonObject()).ContainsKey("date"));

        Assert.Equal(NetWorkState.ERROR, OpenSsl(ssl, cert => false).Init);
      }
    }

    private static bool StructuralEquals(byte[] a, byte[] b)
    {
      return ((System.Collections.IStructuralEquatable)a).Equals(b, System.Collections.StructuralComparisons.StructuralEqualityComparer);
    }

    private static Connection OpenSsl(ServerStandIn server, RemoteCertificateCheck check)
    {
      var c = new Connection();
      c.Client.initClient(server.Host, server.PomeloPort, true, (s, cert, chain, errors) => check(cert), state => c.Init = state);
      Pump(() => c.Init.HasValue);
      return c;
    }
  }
}
