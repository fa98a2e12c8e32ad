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
      return GameFixture.Field<bool>(bot, "_dontKill");
    }

    // The first battle: a player with no battles yet is sent offline against seven bots added by
    // ServerAddBot; the bots hold fire until the player kills, go back to holding after the player dies, and the
    // result is capped before it is applied and reported.
    [Fact]
    public void FirstBattleIsPlayedOfflineAgainstBotsThatFollowThePlayersKillsAndDeaths()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        // The level select screen with its connecting window, which spins the map list until the match names its map.
        var screens = GameFixture.ScreenManager();
        Engine.AssignPlaceholders(screens);
        screens.ShowScreen(GameFixture.Field<GameScreen.UIScreen>(screens, "_levelScreen"));
        Engine.RunFrames(2);
        var connecting = GameFixture.Create<JoinMatchWindow>(w =>
        {
          JsonUtility.FromJsonOverwrite(@"{ ""_findingMatchKey"": { ""id"": ""match.finding"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Finding match"" } ] },
            ""_downloadingMapKey"": { ""id"": ""match.downloading"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Downloading map"" } ] } }", w);
          GameObject map = GameFixture.Template<MapListItem>();
          JsonUtility.FromJsonOverwrite(@"{ ""_lockedLvlKey"": { ""id"": ""map.locked"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Level {0}"" } ] } }", map.GetComponent<MapListItem>());
          GameFixture.SetField(w, "_mapItem", map);
        });
        var start = GameFixture.Create<StartBattleController>(c =>
        {
          GameFixture.SetField(c, "_offlineBattle", App.NetworkManager.PlayDatas.First());
          GameFixture.SetField(c, "_connectingWindow", connecting);
        });
        var levels = GameFixture.Create<LevelSelectController>(l =>
        {
          GameFixture.SetField(l, "_startBattleController", start);
          GameFixture.SetField(l, "_connectingWindow", connecting);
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
            float heading = GameFixture.Field<bool>(player, "_isDragging") ? GameFixture.Field<float>(player, "_rotationWhenPressed")
              : GameFixture.Field<float>(player, "_rotation") - GameFixture.Field<float>(player, "_rotationOffset");
            input.ForceInput(Quaternion.LookRotation(aim).eulerAngles.y - heading);
            shots = Math.Max(shots, player.UserProfile.ShotsFired);
            score = Math.Max(score, player.UserProfile.Score);
          }
          input.FirePress(fire);
          return false;
        };
        Assert.True(Engine.RunUntil(() => fight(true) || player.UserProfile.Kills > 0, 120f));
        Assert.All(bots, b => Assert.False(Holds(b)));
        Vector2 stick = GameFixture.Field<VirtualJoystick>(input, "_virtualJoystick").transform.position;
        Input.SetTouches(new Touch { fingerId = 0, position = stick, phase = TouchPhase.Began });
        Engine.RunFrames(1);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Moved });
        Assert.True(Engine.RunUntil(() => fight(false) || player.UserProfile.Deaths > 0, 150f));
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Ended });
        Engine.RunFrames(1);
        Input.SetTouches();
        Assert.All(bots, b => Assert.True(Holds(b)));

        // The scores board opens on the respawn countdown; its respawn button (free at the first rank) brings the tank
        // back at once, and the board closes.
        var scores = GameFixture.Field<ScoresWindow>(Utils.FindTypeTag<GameHud>(), "_scoresWindow");
        var respawn = GameFixture.Field<UnityEngine.UI.Button>(scores, "_respawnButton");
        Assert.True(Engine.RunUntil(() => respawn.gameObject.activeInHierarchy && scores.IsOpen, 2f));
        int diamonds = App.UserProfile.HardCurrency;
        GameFixture.Press(respawn);
        Assert.True(Engine.RunUntil(() => player.IsAlive, 0.5f));
        Assert.Equal(diamonds, App.UserProfile.HardCurrency);
        Assert.True(Engine.RunUntil(() => !scores.IsOpen, 5f));

        Assert.True(Engine.RunUntil(() => fight(true) || App.UserProfile.Stats.Battles == 1, 200f));

        // The result is capped before it is applied: shots at 45, the kill score (no score packs here) at 200.
        Console.WriteLine("offline battle: shots " + shots + ", score " + score + " -> stats " + App.UserProfile.Stats.ShotsFired + " shots, " + App.UserProfile.Stats.Score + " score, "
          + App.UserProfile.Stats.Kills + " kills, " + App.UserProfile.Stats.Deaths + " deaths");
        Assert.True(shots > 45, "shots " + shots);
        Assert.Equal(45, App.UserProfile.Stats.ShotsFired);
        Assert.Equal(Math.Min(score, 200), App.UserProfile.Stats.Score);
        Assert.True(game.Run(() => game.User.TotalBattles == 1));
        Assert.Equal(45, game.User.ShotsFired);
      }
    }

    // With no nickname change left, the edit window offers the change for purchase; the store answers unpaid
    // until the test approves the payment, then the server grants the change and the new name is accepted, with the
    // flag picked in the flag window.
    [Fact]
    public void AnExtraNicknameChangeIsBoughtInTheEditWindow()
    {
      using (var game = new GameFixture((server, user) => user.AvailableNicknameChanges = 0))
      {
        Assert.True(game.Sync());
        var screens = GameFixture.ScreenManager();
        Engine.AssignPlaceholders(screens);
        var window = GameFixture.Create<EditNameTutorialWindow>(w =>
        {
          JsonUtility.FromJsonOverwrite(@"{
            ""_nameToShort"": { ""id"": ""name.short"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Too short"" } ] },
            ""_needToChangeName"": { ""id"": ""name.change"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Change your name"" } ] },
            ""_adviceString"": { ""id"": ""name.advice"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Last free change"" } ] },
            ""_getItText"": { ""id"": ""name.getit"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Get it"" } ] } }", w);
          GameFixture.SetField(w, "_nicknameChangeBuyable", Resources.Load<PackItemData>("Data/Packs/NicknameChange"));
        });
        var input = GameFixture.Field<UnityEngine.UI.InputField>(window, "_inputField");
        var ok = GameFixture.Field<UnityEngine.UI.Button>(window, "_okButton");
        var buy = GameFixture.Field<UnityEngine.UI.Button>(window, "_iapOkButton");
        input.text = "Commander";
        Engine.RunFrames(1);
        Assert.True(buy.gameObject.activeSelf);
        Assert.False(ok.gameObject.activeSelf);

        // Unpaid: no change is granted, the purchase button stays.
        window.PressedBuyNicknameIap();
        Assert.True(game.Run(() => !App.UserProfile.Orders.Any()));
        Assert.Equal(0, game.User.AvailableNicknameChanges);
        Assert.Equal(0, App.UserProfile.AvaiableNicknameChanges);
        Assert.True(buy.gameObject.activeSelf);

        BRIBEVEL.Modules.IAPModule.AndroidBillingBinding.TestApproveNextPurchase();
        window.PressedBuyNicknameIap();
        Assert.True(game.Run(() => game.User.AvailableNicknameChanges == 1 && App.UserProfile.AvaiableNicknameChanges == 1 && ok.gameObject.activeSelf));

        // The flag window lists the continents, then the continent's flags; the pick goes to the edit window.
        FlagData flag = App.Flags.First(f => f != App.UserProfile.CountryFlag);
        var flags = GameFixture.Create<FlagSelectWindow>(f => GameFixture.SetField(f, "_listItem", GameFixture.Template<FlagListItem>()));
        GameFixture.Field<FlagSelectEvent>(flags, "_flagSelected").AddListener(window.SetFlag);
        flags.Show();
        Func<Func<FlagListItem, bool>, FlagListItem> row = which => GameFixture.Field<Transform>(flags, "_content").Cast<Transform>()
          .Select(t => t.GetComponent<FlagListItem>()).First(which);
        row(i => !i.IsFlag && i.Continent == flag.FlagContinent).OnPointerClick(null);
        row(i => i.FlagData == flag).OnPointerClick(null);

        // The last change warns once, then the name and flag are applied and accepted by the server.
        window.PressedOk();
        Assert.True(GameFixture.Field<GameObject>(window, "_adviceBalloon").activeSelf);
        window.PressedOk();
        Assert.True(game.Run(() => game.User.Name == "Commander" && game.User.CountryFlagId == flag.UniqueId.ToString()));
        Assert.Equal(0, game.User.AvailableNicknameChanges);
        Assert.Equal("Commander", App.UserProfile.Nickname);
      }
    }

    // The profile window's battles tab lists the player's battles from the server; a battle opens its scoreboard,
    // and another player in it opens that player's public profile.
    [Fact]
    public void TheProfileWindowListsBattlesAndOpensAnotherPlayersProfile()
    {
      Server.State.UserRecord rival = null;
      using (var game = new GameFixture((server, user) => rival = GameFixture.AddBattle(server, user, botsResults: false)))
      {
        Assert.True(game.Sync());
        GameFixture.ScreenManager();
        var profile = GameFixture.Create<UserProfileWindow>();
        var window = GameFixture.Create<LocalUserProfileWindow>(w => GameFixture.SetField(w, "_profileWindow", profile));
        var scoreboard = GameFixture.Create<UserBattleHistoryScoreboard>(b =>
        {
          JsonUtility.FromJsonOverwrite(@"{ ""_teamLocalizationKey"": { ""id"": ""mode.team"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Team"" } ] } }", b);
          GameFixture.SetField(b, "_userProfileWindow", window);
          GameFixture.SetField(b, "_playerInfo", GameFixture.Template<BattleStatusPlayerHistory>());
        });
        GameFixture.SetField(window, "_userBattleWindow", scoreboard);
        window.ShowBattlesWindow();
        Func<System.Collections.IList> battles = () => GameFixture.Field<System.Collections.IList>(window, "_userBattlesInfos");
        Assert.True(game.Run(() => battles().Count == 1));
        var battle = (UserBattleHistorySummary.UserBattleInfo)battles()[0];
        Assert.Equal(2, battle.MatchResult.playersResults.Count);
        Assert.Empty(battle.MatchResult.botsResults);

        // The scoreboard's rows pass the pressed player to the scoreboard, as its prefab wires them.
        window.OpenUserBattleWindow(battle);
        var rows = GameFixture.Field<System.Collections.Generic.List<BattleStatusPlayerHistory>>(scoreboard, "_playersInfo");
        foreach (var row in rows) GameFixture.Field<BattleStatusPlayerHistory.PlayerStatusSelectEvent>(row, "_playerSelected").AddListener(scoreboard.OpenProfileWindow);
        rows.Single(r => r.NameText.text == "Rival").OnClick();
        var name = GameFixture.Field<UnityEngine.UI.Text>(profile, "_userName");
        Assert.True(game.Run(() => name.text == "Rival"));
      }
    }
  }
}
