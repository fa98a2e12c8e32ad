using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class JobsAccountMoreTests
  {
    private static bool Holds(AIControllerClient bot)
    {
      return ConnectedGame.Field<bool>(bot, "_dontKill");
    }

    // Job 1 (job 30's first battle): a player with no battles yet is sent offline against seven bots added by
    // ServerAddBot; the bots hold fire until the player kills, go back to holding after the player dies, and the
    // result is capped before it is applied and reported.
    [Fact]
    public void FirstBattleIsPlayedOfflineAgainstBotsThatFollowThePlayersKillsAndDeaths()
    {
      using (var game = new ConnectedGame())
      {
        Assert.True(game.Sync());
        // The level select screen with its connecting window, which spins the map list until the match names its map.
        var screens = ConnectedGame.ScreenManager();
        Engine.AssignPlaceholders(screens);
        screens.ShowScreen(ConnectedGame.Field<GameScreen.UIScreen>(screens, "_levelScreen"));
        Engine.RunFrames(2);
        var connecting = ConnectedGame.Create<JoinMatchWindow>(w =>
        {
          JsonUtility.FromJsonOverwrite(@"{ ""_findingMatchKey"": { ""id"": ""match.finding"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Finding match"" } ] },
            ""_downloadingMapKey"": { ""id"": ""match.downloading"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Downloading map"" } ] } }", w);
          GameObject map = ConnectedGame.Template<MapListItem>();
          JsonUtility.FromJsonOverwrite(@"{ ""_lockedLvlKey"": { ""id"": ""map.locked"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Level {0}"" } ] } }", map.GetComponent<MapListItem>());
          ConnectedGame.SetField(w, "_mapItem", map);
        });
        var start = ConnectedGame.Create<StartBattleController>(c =>
        {
          ConnectedGame.SetField(c, "_offlineBattle", App.NetworkManager.PlayDatas.First());
          ConnectedGame.SetField(c, "_connectingWindow", connecting);
        });
        var levels = ConnectedGame.Create<LevelSelectController>(l =>
        {
          ConnectedGame.SetField(l, "_startBattleController", start);
          ConnectedGame.SetField(l, "_connectingWindow", connecting);
        });
        levels.LevelSelect(App.PlayingModes.PlayingModes.First());
        UnityEngine.Random.InitState(1);
        levels.StartBattle();

        TankNetworkManager manager = App.NetworkManager;
        Assert.True(game.Run(() => manager.OfflineMode && manager.SpawnedOnClient != null && manager.SpawnedOnClient.Count == 8));
        var player = manager.SpawnedOnClient.Single(t => t.IsOfflineLocalPlayer);
        var bots = manager.SpawnedOnClient.Where(t => t != player).Select(t => t.GetComponent<AIControllerClient>()).ToList();
        Assert.Equal(7, bots.Count(b => b != null));
        Assert.All(bots, b => Assert.True(Holds(b)));

        // The player aims at the nearest enemy and fires until a kill, then drives at the enemies holding fire until one
        // kills them, then fires to the end.
        var input = Utils.FindTypeTag<InputController>();
        int shots = 0, score = 0;
        Func<bool, bool> fight = fire =>
        {
          var enemy = manager.SpawnedOnClient.Where(t => t && t.Team != player.Team && t.IsAlive)
            .OrderBy(t => Vector3.Distance(t.transform.position, player.transform.position)).FirstOrDefault();
          if (enemy != null && player)
          {
            Vector3 aim = enemy.transform.position - player.transform.position;
            // The turret angle is taken from the hull's heading, or from the heading when the drag began while the screen is touched.
            float heading = ConnectedGame.Field<bool>(player, "_isDragging") ? ConnectedGame.Field<float>(player, "_rotationWhenPressed")
              : ConnectedGame.Field<float>(player, "_rotation") - ConnectedGame.Field<float>(player, "_rotationOffset");
            input.ForceInput(Quaternion.LookRotation(aim).eulerAngles.y - heading);
            shots = Math.Max(shots, player.UserProfile.ShotsFired);
            score = Math.Max(score, player.UserProfile.Score);
          }
          input.FirePress(fire);
          return false;
        };
        Assert.True(Engine.RunUntil(() => fight(true) || player.UserProfile.Kills > 0, 120f));
        Assert.All(bots, b => Assert.False(Holds(b)));
        Vector2 stick = ConnectedGame.Field<VirtualJoystick>(input, "_virtualJoystick").transform.position;
        Input.SetTouches(new Touch { fingerId = 0, position = stick, phase = TouchPhase.Began });
        Engine.RunFrames(1);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Moved });
        Assert.True(Engine.RunUntil(() => fight(false) || player.UserProfile.Deaths > 0, 150f));
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Ended });
        Engine.RunFrames(1);
        Input.SetTouches();
        Assert.All(bots, b => Assert.True(Holds(b)));

        Assert.True(Engine.RunUntil(() => fight(true) || App.UserProfile.Stats.Battles == 1, 200f));

        // The result is capped before it is applied: shots at 45, the kill score at 200.
        Console.WriteLine("offline battle: shots " + shots + ", score " + score + " -> stats " + App.UserProfile.Stats.ShotsFired + " shots, " + App.UserProfile.Stats.Score + " score, "
          + App.UserProfile.Stats.Kills + " kills, " + App.UserProfile.Stats.Deaths + " deaths");
        Assert.True(shots > 45 && score > 200);
        Assert.Equal(45, App.UserProfile.Stats.ShotsFired);
        Assert.Equal(200, App.UserProfile.Stats.Score);
        Assert.True(game.Run(() => game.User.TotalBattles == 1));
        Assert.Equal(45, game.User.ShotsFired);
      }
    }

  }
}
