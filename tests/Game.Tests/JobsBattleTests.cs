/*
 * Exercises the metagame battle routes and the room server through a server-only GameFixture.
 * Players log in as Pomelo sessions and call battleHandler and metagameHandler routes. The tests
 * then check the replies, the pushed party events and the user records those routes change. xUnit
 * builds a new instance for each test, so each one gets its own fixture from the field
 * initializer, and Dispose releases it. The last test stops that server, starts a full GameFixture
 * on a free port, and plays a match with bots over a UnityEngine.Networking client. It then reads
 * back the results the room sent to the metagame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server;
using SimpleJson;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Game.Tests.PomeloSession;

namespace Game.Tests
{
  // Matchmaking, parties, battle results and the room server.
  public class JobsBattleTests : IDisposable
  {
    /// <summary>
    /// Mode id that a newly created user may create parties and matches in; Level2Mode is the one
    /// createParty refuses for such a user.
    /// </summary>
    private const string Mode = "30de0000-0000-4000-8000-000000000001";
    private const string Level2Mode = "30de0000-0000-4000-8000-000000000002";
    /// <summary>
    /// Room host and port that the metagame hands out; getRoomServer and party.startBattle are
    /// asserted to return exactly these.
    /// </summary>
    private readonly GameFixture _game = GameFixture.ServerOnly(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 17777 });
    private readonly ServerStandIn _server;

    public JobsBattleTests()
    {
      _server = _game.Server;
    }

    public void Dispose()
    {
      _game.Dispose();
    }

    private class Player : PomeloSession
    {
      public Server.State.UserRecord User;
      public JsonObject PartyUpdate;
      public JsonObject StartBattle;

      public Player(ServerStandIn server) : base(server)
      {
      }
    }

    /// <summary>
    /// Creates a user in server state, optionally in a clan, and opens a session as that user with
    /// getUser called before any battle route. The two handlers keep only the latest party push, so
    /// a test can Pump until the field turns non-null.
    /// </summary>
    private Player Login(string clanId = null)
    {
      var user = _server.State.CreateUser();
      user.ClanId = clanId;
      var p = new Player(_server) { User = user, UserId = user.Id };
      p.Call("metagame.userHandler.getUser");
      p.Client.on("party.update", json => p.PartyUpdate = json);
      p.Client.on("party.startBattle", json => p.StartBattle = json);
      return p;
    }

    /// <summary>
    /// Prefixes the battleHandler route; fields are passed to Call as name and value pairs in turn.
    /// </summary>
    private static JsonObject Battle(Player p, string route, params object[] fields)
    {
      return p.Call("metagame.battleHandler." + route, fields);
    }

    private static bool Failed(JsonObject reply)
    {
      // A reply fails only when it has a code of 400 or above, so 500 fails and 200 or a missing
      // code passes; the cast relies on SimpleJson reading integers as long.
      return reply.ContainsKey("code") && (long)reply["code"] >= 400;
    }

    [Fact]
    public void ClanPartyIsCreatedJoinedReadiedAndStartedInTheRoomServer()
    {
      var leader = Login("c1");
      var member = Login("c1");

      // The leader sends its current energy as expectedEnergy; the clan mate learns of the party
      // only through the party.update push, which is waited for before it is deserialized.
      Battle(leader, "createParty", "clanId", "c1", "modeId", Mode, "expectedEnergy", leader.User.Energy);
      Pump(() => member.PartyUpdate != null);
      var party = FriendlyBattleParty.DeserializeParty(member.PartyUpdate);
      Assert.Equal(leader.User.PublicId, party.members[0].publicId.ToString());

      // The join reply already lists both the leader and the member.
      var joined = Battle(member, "joinParty", "partyId", party.party.ToString(), "clanId", "c1").DeserializeObject<FriendlyBattleParty.Party>();
      Assert.Equal(2, joined.members.Count);
      // getRoomServer is expected to fail while the member has not yet readied.
      Assert.True(Failed(Battle(leader, "getRoomServer", "partyId", party.party.ToString(), "clanId", "c1", "expectedEnergy", leader.User.Energy)));

      Battle(member, "changeStateOnParty", "partyId", party.party.ToString(), "ready", true, "expectedEnergy", member.User.Energy);
      // After the member's ready flag, the same call returns room info with the configured port.
      var room = new MetagameHandlerClient.NetworkHostInfo(Battle(leader, "getRoomServer", "partyId", party.party.ToString(), "clanId", "c1", "expectedEnergy", leader.User.Energy));
      Assert.Equal(17777, room.Port);

      // The member's party.startBattle action carries the party id and the same host and map the
      // leader got.
      Pump(() => member.StartBattle != null);
      var start = ((JsonObject)member.StartBattle["action"]).DeserializeObject<StartBattleController.StartPartyBattlejson>();
      Assert.Equal(party.party, start.party);
      Assert.Equal("127.0.0.1", start.room.host);
      Assert.Equal(room.MapId, start.room.mapId);
      // Once started, the party is no longer listed for the clan.
      var parties = Battle(leader, "getPartiesForClan", "clanId", "c1").DeserializeObject<FriendlyBattleParty.Parties>();
      Assert.Empty(parties.parties);
    }

    [Fact]
    public void PartyGatesClanEnergyLevelAndSize()
    {
      var leader = Login("c1");
      // A user of clan c2 cannot create a party for c1.
      Assert.True(Failed(Battle(Login("c2"), "createParty", "clanId", "c1", "modeId", Mode)));
      // An expectedEnergy one above the real value gives an error whose IsMismatch is true.
      var stale = Battle(leader, "createParty", "clanId", "c1", "modeId", Mode, "expectedEnergy", leader.User.Energy + 1);
      Assert.True(((JsonObject)stale).DeserializeObject<HandlerResponses.Error>().IsMismatch());
      Assert.True(Failed(Battle(leader, "createParty", "clanId", "c1", "modeId", Level2Mode)));

      // Without expectedEnergy the party is created; three more clan users join, making four with
      // the leader, and a fifth join fails.
      var created = Battle(leader, "createParty", "clanId", "c1", "modeId", Mode).DeserializeObject<FriendlyBattleParty.Party>();
      for (int i = 1; i < 4; i++)
        Assert.False(Failed(Battle(Login("c1"), "joinParty", "partyId", created.party.ToString(), "clanId", "c1")));
      Assert.True(Failed(Battle(Login("c1"), "joinParty", "partyId", created.party.ToString(), "clanId", "c1")));
    }

    [Fact]
    public void MatchmakingAnswersTheRoomServerOrTheBotCheck()
    {
      var player = Login();
      // The same body of user id, mode and energy is sent three times, so only the user record
      // changes between requests.
      var body = new JsonObject();
      body["uid"] = player.User.Id;
      body["modeId"] = Mode;
      body["energy"] = player.User.Energy;
      var room = new MetagameHandlerClient.NetworkHostInfo(player.Request("metagame.metagameHandler.getRoomServer", body));
      Assert.Equal("127.0.0.1:17777", room.Host + ":" + room.Port);
      Assert.NotEqual(UniqueId.Empty, room.MapId);

      // With BotFlag set, the reply is an error that carries the BotFlag custom code.
      player.User.BotFlag = true;
      var error = player.Request("metagame.metagameHandler.getRoomServer", body).DeserializeObject<HandlerResponses.Error>();
      Assert.True(error.HasCustomError(HandlerErrorCode.BotFlag));

      player.User.BotFlag = false;
      // With zero energy, the same request fails.
      player.User.Energy = 0;
      Assert.True(Failed(player.Request("metagame.metagameHandler.getRoomServer", body)));
    }

    [Fact]
    public void OfflineMatchResultIsPaidFromTheLeagueAndCapped()
    {
      var player = Login();
      int soft = player.User.SoftCurrency;
      // Reported: a win, 50 kills, 2 soft packs and score 120. Expected: soft currency up by 100 +
      // 2 × 10 = 120, kills recorded as 10, one win, and a league score of 120.
      var info = new MatchEndUserInfo { UserId = new UniqueId(player.User.Id), Victory = true, Kills = 50, SoftPacks = 2, BattleHistoryScore = 120 };
      var body = new JsonObject();
      body["result"] = info.CreatePlayerJson();

      Assert.False(Failed(player.Request("metagame.metagameHandler.offlineMatchEnded", body)));
      Assert.Equal(soft + 100 + 2 * 10, player.User.SoftCurrency);
      Assert.Equal(10, player.User.TotalKills);
      Assert.Equal(1, player.User.TotalWins);
      Assert.Equal(120, player.User.LeagueScore);
    }

    [Fact]
    public void TeamsAndRespawnFollowTheMode()
    {
      // Checked for every GameMode value: teams only in DeathMatch, Conquest, CaptureTheFlag and
      // HardcoreDeathMatch, and respawn everywhere except LastManStanding and HardcoreDeathMatch.
      // The other constructor arguments stay fixed.
      foreach (GameMode mode in Enum.GetValues(typeof(GameMode)))
      {
        var rules = new GameRulesInfo(mode, 180, 10, 2);
        Assert.Equal(mode == GameMode.DeathMatch || mode == GameMode.Conquest || mode == GameMode.CaptureTheFlag || mode == GameMode.HardcoreDeathMatch, rules.isTeams);
        Assert.Equal(mode != GameMode.LastManStanding && mode != GameMode.HardcoreDeathMatch, rules.CanRespawn);
      }
    }

    /// <summary>
    /// Sends a one-entry input list on ClientInputs, then runs 0.05 s of real time before the
    /// caller's next input; callers raise tick by one each time.
    /// </summary>
    private static void Input(NetworkClient client, int tick, Vector2 direction, bool fire, float turretAngle)
    {
      var inputs = new NetworkMessageList<UserInput>();
      inputs.Add(new UserInput { tick = tick, direction = direction, fire = fire, turretAngle = turretAngle });
      client.Send(TankNetworkManager.ClientInputs, inputs);
      Engine.RunRealtime(0.05f);
    }

    [Fact]
    public void RoomServerFillsTheMatchWithBotsPlaysItAndEndsIt()
    {
      // Stops the server from the field's fixture before a full GameFixture starts on a free port;
      // the player's record is created in its setup callback and captured here.
      int roomPort = GameFixture.FreePort();
      _server.Stop();
      Server.State.UserRecord player = null;
      using (var game = new GameFixture((server, operatorAccount) => player = server.State.CreateUser(), roomPort))
      {
        // The client connects only after the network manager has game rules.
        Assert.True(game.Run(() => App.NetworkManager.GameRules != null));

        var client = new NetworkClient();
        MessageBase reply = null;
        var worldEvents = new List<TankNetwork.WorldEvent>();
        GameStatus.FinalScore finalScore = null;
        bool disconnected = false;
        client.RegisterHandler(TankNetworkManager.ClientToken, msg =>
        {
          // The token reply is an instance of the game's generic NetworkResponseMessage over
          // ConnectionResponse, built by reflection from App's assembly and filled from the
          // reader.
          reply = (MessageBase)Activator.CreateInstance(typeof(App).Assembly.GetType("NetworkResponseMessage`1").MakeGenericType(typeof(ConnectionResponse)));
          reply.Deserialize(msg.reader);
        });
        // On connect, the client sends the player's public id as its token.
        client.RegisterHandler(MsgType.Connect, msg => client.Send(TankNetworkManager.ClientToken, GameFixture.GameMessage("NetworkUniqueIdMessage", new UniqueId(player.PublicId))));
        client.RegisterHandler(TankNetworkManager.ServerWorldEvents, msg =>
        {
          var list = msg.ReadMessage<NetworkMessageList<TankNetwork.WorldEvent>>();
          for (int i = 0; i < list.Count; i++)
            worldEvents.Add(list[i]);
        });
        client.RegisterHandler(TankNetworkManager.BattleFinished, msg => finalScore = msg.ReadMessage<GameStatus.FinalScore>());
        client.RegisterHandler(MsgType.Disconnect, msg => disconnected = true);
        var kills = new List<KillEvent>();
        client.RegisterHandler(TankNetworkManager.ServerKilled, msg => kills.Add(msg.ReadMessage<KillEvent>()));
        client.Connect("127.0.0.1", roomPort);
        // Waits up to 20 s for the token reply; an ErrorCode of 0 and a playDataId equal to the
        // server's confirm the connection.
        Engine.RunRealtime(20f, () => reply != null);
        Assert.NotNull(reply);
        Assert.Equal((short)0, (short)reply.GetType().GetProperty("ErrorCode").GetValue(reply));
        var match = ((ConnectionResponse)reply.GetType().GetProperty("Data").GetValue(reply)).MatchInfo;
        Assert.Equal(App.NetworkManager.MatchInfo.playDataId, match.playDataId);

        // Readies the scene and adds a player, then waits up to 10 s for a valid non-bot client
        // among those spawned on the server.
        ClientScene.Ready(client.connection);
        ClientScene.AddPlayer(0);
        TankNetworkManager.Client joined = null;
        Engine.RunRealtime(10f, () => (joined = App.NetworkManager.SpawnedOnServer.Values.FirstOrDefault(c => !c.IsBot && c.isValid)) != null);
        Assert.NotNull(joined);
        var me = joined.TankController;
        var start = me.transform.position;
        int tick = 0;
        // Forty forward inputs must move the tank more than one unit.
        for (; tick < 40; tick++)
          Input(client, tick + 1, new Vector2(0, 1), false, 0f);
        Assert.True((me.transform.position - start).magnitude > 1f);

        // Bots fill the match (and fire); the player aims at the nearest unshielded enemy (not one on its spawn point: a
        // shot from inside a tank misses it) and fires once aimed until it kills one (to
        // keep the test short, the enemy is left one point from death when the gun is loaded and aimed; a killed player
        // asks for an instant respawn): its shots and hits reach the client as world events, the kill as ServerKilled.
        Assert.True(Engine.RunUntil(() => App.NetworkManager.SpawnedOnServer.Count == 8, 30f));
        // The loop ends at the first ServerKilled whose killer is this player, or after tick 1200.
        while (!kills.Any(k => k.whoId == me.UserId) && tick < 1200)
        {
          if (!me.IsAlive)
            client.Send(TankNetworkManager.ClientInstantRespawn, GameFixture.GameMessage("NetworkUniqueIdMessage", new UniqueId(player.PublicId)));
          // Target: the nearest valid, living bot with no armor power-up, more than 5 units away,
          // and on the other team when the rules use teams.
          var target = App.NetworkManager.SpawnedOnServer.Values.Where(c => c.IsBot && c.isValid && c.TankController.IsAlive && c.TankController.ActivePowerUpArmor == 0f
            && (c.TankController.transform.position - me.transform.position).magnitude > 5f && (!App.NetworkManager.GameRules.isTeams || c.TankController.Team != me.Team))
            .OrderBy(c => (c.TankController.transform.position - me.transform.position).magnitude).Select(c => c.TankController).FirstOrDefault();
          // With no target, the engine runs 0.05 s and tick does not advance.
          if (target == null)
          {
            Engine.RunRealtime(0.05f);
            continue;
          }
          var toTarget = target.transform.position - me.transform.position;
          // Aimed means the turret's forward is within 2 degrees of the direction to the target
          // with height dropped.
          bool aimed = Vector3.Angle(me.TurretTransform.forward, new Vector3(toTarget.x, 0f, toTarget.z)) < 2f;
          if (aimed && me.CanFire && target.Energy > 1)
            target.ApplyDamage(target.Energy - 1, me);
          // The turret angle is atan2(x, z) in degrees, so a target at x = 1, z = 1 gives 45; fire
          // is sent only when aimed.
          Input(client, ++tick, Vector2.zero, aimed, Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg);
        }
        var kill = kills.First(k => k.whoId == me.UserId);
        // Waits up to 5 s for the TankHit world event whose shooter and target match the kill.
        Engine.RunRealtime(5f, () => worldEvents.Any(e => e.eventType == TankNetworkManager.WorldEventType_TankHit && e.whoId == me.UserId && e.targetId == kill.targetId));
        Assert.Contains(worldEvents, e => e.eventType == TankNetworkManager.WorldEventType_TankHit && e.whoId == me.UserId && e.targetId == kill.targetId);
        Assert.True(me.UserProfile.Kills >= 1);

        // Killed, the player asks for an instant respawn (1430): back long before the respawn time.
        var bot = App.NetworkManager.SpawnedOnServer.Values.First(c => c.IsBot && c.isValid).TankController;
        // A 1000-point power-up hit from a bot kills the player.
        App.NetworkManager.PowerUpHit(bot, me, 1000f, 0);
        Assert.False(me.IsAlive);
        client.Send(TankNetworkManager.ClientInstantRespawn, GameFixture.GameMessage("NetworkUniqueIdMessage", new UniqueId(player.PublicId)));
        // Only a quarter of RespawnTimeSeconds is allowed for the player to come back.
        Engine.RunRealtime(App.NetworkManager.RespawnTimeSeconds / 4, () => me.IsAlive);
        Assert.True(me.IsAlive);

        // GameTime is set to 0.5, then the engine runs up to 15 s until the server disconnects the
        // client.
        Utils.FindTypeTag<GameStatus>().GameTime = 0.5f;
        Engine.RunRealtime(15f, () => disconnected);
        Assert.NotNull(finalScore);
        // Eight final scores, one per spawned client, including the player's with matching
        // shotsFired.
        Assert.Equal(8, finalScore.finalScores.Count);
        Assert.Contains(Enumerable.Range(0, 8), i => finalScore.finalScores[i].PlayerId == me.UserId && finalScore.finalScores[i].shotsFired == me.UserProfile.ShotsFired);
        Assert.True(disconnected);

        // The room sent the results to the metagame (matchEnded): the player's resync (getUser) shows the battle paid
        // from the league (win 100 or lose 40, 10 a soft pack), the mode's 5 energy charged (1 back a gas pack) and
        // the league score; the history holds the battle with the team scores.
        var session = new PomeloSession(game.Server) { UserId = player.Id };
        // TotalBattles reaching 1 shows the room's results have arrived before the profile is
        // read.
        Assert.True(GameFixture.Realtime(() => player.TotalBattles == 1, 10f));
        var profile = session.Call("metagame.userHandler.getUser")["user"].DeserializeObject<HandlerResponses.UserProfile>();
        // A win needs differing team scores with the higher one on the player's team, so a draw
        // pays the loss rate; for example, a loss with 3 soft packs gives 40 + 30 = 70.
        bool won = finalScore.teamA != finalScore.teamB && (finalScore.teamA > finalScore.teamB) == (me.Team == GameTeam.A);
        Assert.Equal((won ? 100 : 40) + 10 * me.nSoftPacks, profile.softCurrency);
        // For example, 2 gas packs give 30 − 5 + 2 = 27.
        Assert.Equal(30 - 5 + me.nGasPack, profile.energy);
        Assert.Equal(me.UserProfile.Score.ToString(), profile.leagueScore);
        var battle = session.Call("metagame.metagameHandler.getBattleHistory", "userPublicId", player.PublicId).DeserializeObject<HandlerResponses.UserBattleHistory>().battleHistories.Single();
        Assert.Equal(me.UserProfile.Kills, battle.matchResults.playersResults.Single().result.kills);
        // Seven bot results sit beside the single player result, filling the eight slots.
        Assert.Equal(7, battle.matchResults.botsResults.Count);
        Assert.Equal(finalScore.teamA, battle.matchResults.teamsScores["0"]);
        // Shuts down the client and the network server before the fixture is disposed.
        client.Shutdown();
        NetworkServer.Shutdown();
      }
    }
  }
}
