using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using Xunit;

namespace Game.Tests
{
  // The end of a one-life battle the room server settles itself: the human has died and left while bots of both teams
  // live (TankNetworkManager.CheckIfStatsController, on the last disconnect). An offline battle has no server
  // connection, so it never takes this path; the room server (the game started with --room-play-data) does.
  public class JobsOfflineOneLifeTests
  {
    [Fact]
    public void HardcoreDeathMatchLeftByTheDeadPlayerCreditsTheBiggerTeamWithItsVictimsTiers()
    {
      var modes = new JobsBattleModesTests();
      try
      {
        var room = modes.Join("Data/PlayDatas/HardcoreDeathMatchDesert");
        var manager = room.Manager;
        Assert.True(JobsBattleModesTests.Room.Run(() => manager.StatsController.PlayerList.Count == 8, 30f));
        // The player and three bots on A, four bots on B; team A's bots in tier-2 tanks, team B's in tier-3 ones.
        var tanks = GameFixture.Field<List<TankData>>(manager, "_tanks");
        foreach (var bot in manager.SpawnedOnServer.Values.Where(c => c.IsBot))
          bot.TankController.Tank = tanks.First(t => t.Tier == (bot.TankController.Team == GameTeam.A ? 2 : 3)).CreateItem();
        var killer = manager.SpawnedOnServer.Values.First(c => c.IsBot && c.TankController.Team == GameTeam.B).TankController;
        manager.PowerUpHit(killer, room.Me, 1000f, 0);
        Assert.False(room.Me.IsAlive);
        var stats = manager.StatsController.PlayerList;
        Assert.True(JobsBattleModesTests.Room.Run(() => stats.Where(s => s.isBot).All(s => s.tankControllerStats.tier == (s.tankControllerStats.Team == GameTeam.A ? 2 : 3)), 5f));

        // Team B, not smaller, eliminates team A's living bots: its first bot scores each kill at the victim's tier plus
        // the combo of its index, and, like every member of team B, the hardcore kill score of each victim and the victory.
        var victims = stats.Where(s => s.isBot && s.tankControllerStats.isAlive && s.tankControllerStats.Team == GameTeam.A).ToList();
        var winner = stats.First(s => s.isBot && s.tankControllerStats.isAlive && s.tankControllerStats.Team == GameTeam.B);
        Assert.Equal(3, victims.Count);
        Assert.Equal(4, stats.Count(s => s.isBot && s.tankControllerStats.isAlive && s.tankControllerStats.Team == GameTeam.B));
        ScoresMath.FirstBlood = false;
        var profile = winner.userProfile;
        int kills = profile.Kills;
        int expected = profile.Score + victims.Select((v, i) => ScoresMath.Kill(2) + ScoresMath.Combo(i) + ScoresMath.HardcoreDeathMatchKill(2)).Sum()
          + ScoresMath.HardcoreDeathMatchVictory(3);

        room.Client.Disconnect();
        Assert.True(JobsBattleModesTests.Room.Run(() => profile.Kills == kills + 3, 10f));
        Assert.Equal(expected, profile.Score);
      }
      finally
      {
        modes.Dispose();
      }
    }
  }
}
