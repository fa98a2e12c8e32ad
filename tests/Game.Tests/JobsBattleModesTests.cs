using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Game.Tests
{
  // A player joins the room server and plays each mode's rules (the room server is the game started with
  // --room-server and --room-play-data); then the room server's rules.
  public class JobsBattleModesTests : IDisposable
  {
    private GameFixture _game;
    private Room _room;

    public void Dispose()
    {
      _room?.Client.Shutdown();
      NetworkServer.Shutdown();
      _game?.Dispose();
    }

    /// <summary>A player's client in the room: what the server sent it, and its tank on the server.</summary>
    internal class Room
    {
      public NetworkClient Client = new NetworkClient();
      public UniqueId PublicId;
      public TankController Me;
      public GameStatus.FinalScore FinalScore;
      public List<KillEvent> Kills = new List<KillEvent>();
      public int Tick;

      public TankNetworkManager Manager { get { return App.NetworkManager; } }

      public IEnumerable<TankController> Enemies()
      {
        return Manager.SpawnedOnServer.Values.Where(c => c.IsBot && c.isValid && (!Manager.GameRules.isTeams || c.TankController.Team != Me.Team)).Select(c => c.TankController);
      }

      /// <summary>The nearest living enemy off the player's spot (a shot from inside a tank misses it).</summary>
      public TankController Target()
      {
        return Enemies().Where(e => e.IsAlive && (e.transform.position - Me.transform.position).magnitude > 5f).OrderBy(e => (e.transform.position - Me.transform.position).magnitude).First();
      }

      /// <summary>One input tick per simulated frame (the server's budget is 30 ticks a second of its time).</summary>
      public void Input(Vector2 direction, bool fire, float turretAngle)
      {
        var inputs = new NetworkMessageList<UserInput>();
        inputs.Add(new UserInput { tick = ++Tick, direction = direction, fire = fire, turretAngle = turretAngle });
        Client.Send(TankNetworkManager.ClientInputs, inputs);
      }

      /// <summary>One tick standing still; a dead tank asks for an instant respawn.</summary>
      public void Stay()
      {
        if (!Me.IsAlive)
          Client.Send(TankNetworkManager.ClientInstantRespawn, GameFixture.GameMessage("NetworkUniqueIdMessage", PublicId));
        Input(Vector2.zero, false, 0f);
      }

      public void EndMatch()
      {
        Utils.FindTypeTag<GameStatus>().GameTime = 0.5f;
        Assert.True(Run(() => FinalScore != null, 10f));
      }

      /// <summary>Simulated frames, each giving the sockets a moment of real time.</summary>
      public static bool Run(Func<bool> condition, float seconds)
      {
        return Engine.RunUntil(() =>
        {
          Thread.Sleep(1);
          return condition();
        }, seconds);
      }
    }

    private static MessageBase TokenReply(NetworkMessage msg)
    {
      var reply = (MessageBase)Activator.CreateInstance(typeof(App).Assembly.GetType("NetworkResponseMessage`1").MakeGenericType(typeof(ConnectionResponse)));
      reply.Deserialize(msg.reader);
      return reply;
    }

    /// <summary>Starts the room server on the play data and joins it as a player: token, ready, add player.</summary>
    internal Room Join(string playData)
    {
      Server.State.UserRecord player = null;
      int roomPort = GameFixture.FreePort();
      _game = new GameFixture((server, operatorAccount) => player = server.State.CreateUser(), roomPort, playData);
      Assert.True(Room.Run(() => { _game.Milestones.Poll(); return App.NetworkManager.GameRules != null; }, 60f));

      var room = _room = new Room { PublicId = new UniqueId(player.PublicId) };
      MessageBase reply = null;
      room.Client.RegisterHandler(TankNetworkManager.ClientToken, msg => reply = TokenReply(msg));
      room.Client.RegisterHandler(MsgType.Connect, msg => room.Client.Send(TankNetworkManager.ClientToken, GameFixture.GameMessage("NetworkUniqueIdMessage", room.PublicId)));
      room.Client.RegisterHandler(TankNetworkManager.BattleFinished, msg => room.FinalScore = msg.ReadMessage<GameStatus.FinalScore>());
      room.Client.RegisterHandler(TankNetworkManager.ServerKilled, msg => room.Kills.Add(msg.ReadMessage<KillEvent>()));
      room.Client.Connect("127.0.0.1", roomPort);
      Assert.True(Room.Run(() => reply != null, 20f));
      Assert.Equal(TankNetworkManager.ErrorNone, (short)reply.GetType().GetProperty("ErrorCode").GetValue(reply));
      var match = ((ConnectionResponse)reply.GetType().GetProperty("Data").GetValue(reply)).MatchInfo;
      Assert.Equal(App.NetworkManager.PlayDatas.First(p => p.name == Path.GetFileName(playData)).UniqueId, match.playDataId);

      ClientScene.Ready(room.Client.connection);
      ClientScene.AddPlayer(0);
      TankNetworkManager.Client joined = null;
      Assert.True(Room.Run(() => (joined = App.NetworkManager.SpawnedOnServer.Values.FirstOrDefault(c => !c.IsBot && c.isValid)) != null, 10f));
      room.Me = joined.TankController;
      return room;
    }

    [Fact]
    public void CaptureTheFlagScoresAFlagTakenAndBroughtHome()
    {
      var room = Join("Data/PlayDatas/CaptureTheFlagDesert");
      Assert.Equal(GameMode.CaptureTheFlag, room.Manager.GameRules.Mode);
      // Two a side keeps the test short.
      GameFixture.SetField(room.Manager, "_maxPlayers", 4);
      Assert.Equal(GameTeam.A, room.Me.Team);

      // The player takes the enemy flag and brings it to its own flag, which must be at home: a stolen one is taken from
      // its carrier by a power-up kill and a dropped one recovered first. The tank is put on each spot (driving through
      // the bots got stuck now and then on a loaded machine; the room test drives). The team scores one capture.
      var ctf = Utils.FindTypeTag<CaptureTheFlagController>();
      FlagController own = ctf.FlagA, enemy = ctf.FlagB;
      int carrying = -1;
      Assert.True(Room.Run(() =>
      {
        if (enemy.CapturedBy == room.Me)
          carrying = room.Manager.TeamScores[GameTeam.A];
        else if (carrying >= 0 && room.Manager.TeamScores[GameTeam.A] > carrying)
          return true;
        else
          carrying = -1;
        var spot = own.State != FlagController.FlagState.InSpawn ? own.transform.position : enemy.CapturedBy == room.Me ? own.Spawn.position : enemy.transform.position;
        if (own.CapturedBy != null)
          room.Manager.PowerUpHit(room.Me, own.CapturedBy, 1000f, 0);
        else if (room.Me.IsAlive)
          room.Me.transform.position = new Vector3(spot.x, room.Me.transform.position.y, spot.z);
        room.Stay();
        return false;
      }, 60f));
      Assert.True(room.Me.UserProfile.Score >= ScoresMath.StealFlag() + ScoresMath.CaptureFlag());
      Assert.Equal(FlagController.FlagState.InSpawn, enemy.State);

      // The day's missions asked for, the match counts for daily mission 3 (team battles played) once the room reports it.
      var user = _game.Server.State.UserByPublicId(room.PublicId.ToString());
      new PomeloSession(_game.Server) { UserId = user.Id }.Call("metagame.metagameHandler.getMissions");
      room.EndMatch();
      Assert.Equal(room.Manager.TeamScores[GameTeam.A], room.FinalScore.teamA);
      var scores = room.FinalScore.finalScores;
      Assert.Contains(Enumerable.Range(0, scores.Count), i => scores[i].PlayerId == room.Me.UserId && scores[i].score == room.Me.UserProfile.Score);
      Assert.True(GameFixture.Realtime(() => user.DailyMissions.Single(m => m.MissionId == "d1550000-0000-4000-8000-000000000003").Progress == 1, 10f));
    }

    [Fact]
    public void ConquestScoresTheTeamHoldingTheZone()
    {
      var room = Join("Data/PlayDatas/ConquestDesert");
      var zone = Utils.FindTypeTag<ConquestController>();
      float radius = zone.transform.localScale.x * 0.5f;
      Func<TankController, bool> inZone = t => t.IsAlive && (t.transform.position - zone.transform.position).magnitude < radius;
      // The player is put in the zone and destroys the enemies in it by power-ups (driving and shooting there got stuck now
      // and then on a loaded machine); once its team alone holds the zone, the team scores (kills don't count in Conquest).
      int holdingScore = -1;
      Assert.True(Room.Run(() =>
      {
        var enemy = room.Enemies().Where(inZone).FirstOrDefault();
        if (room.Me.IsAlive && !inZone(room.Me))
          room.Me.transform.position = new Vector3(zone.transform.position.x, room.Me.transform.position.y, zone.transform.position.z);
        if (enemy != null)
          room.Manager.PowerUpHit(room.Me, enemy, 1000f, 0);
        room.Stay();
        if (!inZone(room.Me) || zone.ScoringTeam != room.Me.Team)
          holdingScore = -1;
        else if (holdingScore < 0)
          holdingScore = room.Manager.TeamScores[room.Me.Team];
        return holdingScore >= 0 && room.Manager.TeamScores[room.Me.Team] > holdingScore;
      }, 90f));

      room.EndMatch();
      Assert.Equal(room.Manager.TeamScores[GameTeam.A], room.FinalScore.teamA);
      Assert.Equal(room.Manager.TeamScores[GameTeam.B], room.FinalScore.teamB);
      Assert.True(room.FinalScore.teamA + room.FinalScore.teamB > 0);
    }

    [Theory]
    [InlineData("Data/PlayDatas/LastManStandingDesert", GameMode.LastManStanding)]
    [InlineData("Data/PlayDatas/HardcoreDeathMatchDesert", GameMode.HardcoreDeathMatch)]
    public void OneLifeModeEndsWhenTheLastEnemyFalls(string playData, GameMode mode)
    {
      var room = Join(playData);
      Assert.Equal(mode, room.Manager.GameRules.Mode);
      Assert.True(Room.Run(() => room.Manager.StatsController.PlayerList.Count == 8, 30f));
      var enemies = room.Enemies().ToList();
      Assert.Equal(mode == GameMode.LastManStanding ? 7 : 4, enemies.Count);

      // Power-ups of the player destroy all enemies, the nearest last (each hit again while a shield holds): a destroyed
      // tank stays dead. A power-up kill plays no kill cam (the gun's last kill and its kill cam: JobsSpectatorKillCamTests).
      var last = room.Target();
      Assert.True(Room.Run(() =>
      {
        foreach (var enemy in enemies.Where(e => e.IsAlive).OrderBy(e => e == last))
          room.Manager.PowerUpHit(room.Me, enemy, 1000f, 0);
        return enemies.All(e => !e.IsAlive);
      }, 30f));
      Assert.True(Room.Run(() => room.Kills.Any(k => k.targetId == last.UserId), 5f));
      Assert.False(room.Kills.Last(k => k.targetId == last.UserId).isKillCam);
      Assert.True(Room.Run(() => room.FinalScore != null, 10f));
      Assert.All(enemies, e => Assert.False(e.IsAlive));
      Assert.Equal(8, room.FinalScore.finalScores.Count);
      Assert.Equal(room.Me.UserId, room.FinalScore.finalScores[0].PlayerId);
      Assert.Equal(room.Me.UserProfile.Kills, room.FinalScore.finalScores[0].kills);
      if (mode == GameMode.HardcoreDeathMatch)
        Assert.Equal(0, room.FinalScore.teamB);

      // Spawn points of the player's team only (no team: the neutral points; HardcoreDeathMatch leaves the neutral points
      // out). Once none of team A's was taken for over 5 s (the bots wander to neutral ones), each pick takes a point no
      // earlier pick holds.
      Room.Run(() => false, 1f);
      var picks = Enumerable.Range(0, 4).Select(i => room.Manager.SelectSpawnPoint(room.Me.Team).GetComponent<TankSpawnPoint>()).ToList();
      Assert.All(picks, p => Assert.Equal(room.Me.Team, p.Team));
      if (mode == GameMode.HardcoreDeathMatch)
        Assert.Equal(4, picks.Distinct().Count());
    }

    [Fact]
    public void FreeForAllHasNoTeamsAndEndsWithTheRanking()
    {
      var room = Join("Data/PlayDatas/FreeForAllDesert");
      Assert.True(Room.Run(() => room.Manager.SpawnedOnServer.Count == 8, 30f));
      Assert.All(room.Manager.SpawnedOnServer.Values, c => Assert.Equal(GameTeam.None, c.TankController.Team));
      // A power-up kill of the player (the gun's kills: the offline spectator/kill-cam tests) puts it ahead of the rest.
      var target = room.Target();
      Assert.True(Room.Run(() =>
      {
        room.Manager.PowerUpHit(room.Me, target, 1000f, 0);
        return !target.IsAlive;
      }, 10f));

      room.EndMatch();
      var scores = room.FinalScore.finalScores;
      Assert.Equal(0, room.FinalScore.teamA + room.FinalScore.teamB);
      Assert.Equal(8, scores.Count);
      Assert.All(Enumerable.Range(1, 7), i => Assert.True(scores[i - 1].score >= scores[i].score));
    }

    private class ShortMessage : MessageBase
    {
      public short Value;

      public override void Deserialize(NetworkReader reader) { Value = reader.ReadInt16(); }

      public override void Serialize(NetworkWriter writer) { writer.Write(Value); }
    }

    private static NetworkMessageList<UserInput> Inputs(int count)
    {
      var inputs = new NetworkMessageList<UserInput>();
      for (int i = 1; i <= count; i++)
        inputs.Add(new UserInput { tick = i, direction = Vector2.up });
      return inputs;
    }

    [Fact]
    public void RoomServerBalancesTeamsPicksSpawnPointsAndRefusesOverflow()
    {
      var room = Join("Data/PlayDatas/TeamBattleDesert");
      // The bots fill the room on the smaller team (the first on ties): the player on A, four a side.
      Assert.True(Room.Run(() => room.Manager.SpawnedOnServer.Count == 8, 30f));
      Assert.Equal(GameTeam.A, room.Me.Team);
      Assert.Equal(4, room.Manager.SpawnedOnServer.Values.Count(c => c.TankController.Team == GameTeam.B));

      // Outside HardcoreDeathMatch a team spawns on its own and the neutral points.
      var picks = Enumerable.Range(0, 12).Select(i => room.Manager.SelectSpawnPoint(GameTeam.B).GetComponent<TankSpawnPoint>()).ToList();
      Assert.All(picks, p => Assert.NotEqual(GameTeam.A, p.Team));
      Assert.Contains(picks, p => p.Team == GameTeam.None);

      // Inputs cost 1/30 s each from a budget that grows with the server's time, up to 2 s; a packet over the budget
      // is dropped whole. A packet holds at most 20 inputs (2/3 s): after 3 s three full packets pass, a fourth doesn't.
      // (On a bot's tank: no client sends it inputs.)
      var tank = room.Enemies().First();
      tank.ServerRegisterUserInput(Inputs(1));
      int skipped = tank.SkipPacketCount;
      tank.ServerRegisterUserInput(Inputs(1));
      Assert.Equal(skipped + 1, tank.SkipPacketCount);
      Room.Run(() => false, 3f);
      for (int i = 0; i < 3; i++)
        tank.ServerRegisterUserInput(Inputs(20));
      Assert.Equal(skipped + 1, tank.SkipPacketCount);
      tank.ServerRegisterUserInput(Inputs(20));
      Assert.Equal(skipped + 2, tank.SkipPacketCount);

      // A room of one is full: a second player is let in with its token but refused a tank, and disconnected.
      GameFixture.SetField(room.Manager, "_maxPlayers", 1);
      var second = new NetworkClient();
      var secondId = new UniqueId(_game.Server.State.CreateUser().PublicId);
      MessageBase reply = null;
      bool disconnected = false;
      second.RegisterHandler(MsgType.Connect, msg => second.Send(TankNetworkManager.ClientToken, GameFixture.GameMessage("NetworkUniqueIdMessage", secondId)));
      second.RegisterHandler(TankNetworkManager.ClientToken, msg => reply = TokenReply(msg));
      second.RegisterHandler(MsgType.Disconnect, msg => disconnected = true);
      second.Connect("127.0.0.1", room.Manager.networkPort);
      Assert.True(Room.Run(() => reply != null, 10f));
      Assert.Equal(TankNetworkManager.ErrorNone, (short)reply.GetType().GetProperty("ErrorCode").GetValue(reply));
      second.Send(MsgType.AddPlayer, new ShortMessage());
      Assert.True(Room.Run(() => disconnected, 10f));
      Assert.Single(room.Manager.SpawnedOnServer.Values, c => !c.IsBot);
      second.Shutdown();
    }

    [Fact]
    public void PlayConnectsToTheRoomAddressGivenAsIpPortAndHttpPort()
    {
      var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      listener.Start();
      using (GameFixture.FirstLaunch())
      {
        var start = GameFixture.Create<StartBattleController>();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var accept = listener.AcceptTcpClientAsync();
        start.Play("127.0.0.1:" + port + ":8080");
        Assert.Equal("127.0.0.1", App.NetworkManager.networkAddress);
        Assert.Equal(port, App.NetworkManager.networkPort);
        Assert.True(accept.Wait(5000));
        accept.Result.Dispose();
        listener.Stop();
        App.NetworkManager.StopClient();

        // A port that isn't a number is the default room port; empty pieces are dropped, so "::localhost" names the
        // host and no port.
        start.Play("127.0.0.1:x");
        Assert.Equal(7777, App.NetworkManager.networkPort);
        App.NetworkManager.StopClient();
        start.Play("::localhost");
        Assert.Equal("localhost", App.NetworkManager.networkAddress);
        Assert.Equal(0, App.NetworkManager.networkPort);
        App.NetworkManager.StopClient();
      }
    }
  }
}
