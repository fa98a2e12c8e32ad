using System.Linq;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  // From the program's start: the level list or the tournament panel finds a match, and the game
  // joins the room server process that the server stand-in keeps for the mode asked for (--room-server host:port=MODE).
  public class JobsMatchmakingTests : System.IDisposable
  {
    private const string Conquest = "30de0000-0000-4000-8000-000000000003";
    private const string CupMode = "30de0000-0000-4000-8000-000000000007";
    private GameFixture _game;
    private RoomServerProcess _room;

    public void Dispose()
    {
      // The client is only stopped when the App singleton exists, so a test that failed before the
      // game came up still disposes the fixture and the room process; the null checks cover a
      // Launch that never ran.
      if (Framework.Singleton<App>.IsValid) App.NetworkManager.StopClient();
      _game?.Dispose();
      _room?.Dispose();
    }

    /// <summary>A returning player who has played battles, with a room server process running the mode's play data.</summary>
    private void Launch(string modeId, string playData)
    {
      _game = new GameFixture((server, user) =>
      {
        user.TotalBattles = 5;
        user.LevelId = "1e7e0000-0000-4000-8000-000000000002";
        int port = FreePort();
        // The mode id keys the room's address, and the room process is started on that same free
        // port, so a match for this mode is sent to it.
        Field<ServerOptions>(server, "_options").ModeRooms[modeId] = ("127.0.0.1", port);
        _room = new RoomServerProcess(server, port, playData);
      });
      Assert.True(_game.Sync());
      // The room must print "Server ready" within 60 s before anything is asked of it; otherwise a
      // join could reach a closed port.
      Assert.True(_game.Run(() => _room.Printed("Server ready"), 60f));
    }

    /// <summary>The menus' screen manager showing the level screen, and the connecting window (closed) that spins the
    /// map list of the level list's choice or of the tournament panel's mode.</summary>
    private static JoinMatchWindow Connecting(LevelListWindow levels, TournamentPanel tournament)
    {
      var screens = ScreenManager();
      Engine.AssignPlaceholders(screens);
      // The level screen is shown before the window is built, since the window is created while
      // the menus are on that screen.
      screens.ShowScreen(Field<GameScreen.UIScreen>(screens, "_levelScreen"));
      var map = Template<MapListItem>();
      Keys(map.GetComponent<MapListItem>());
      var window = Create<JoinMatchWindow>(w =>
      {
        Keys(w);
        SetField(w, "_mapItem", map);
        SetField(w, "_levelListWindow", levels);
        SetField(w, "_tournamentPanel", tournament);
      });
      // The window starts closed, so only starting a battle opens it.
      window.gameObject.SetActive(false);
      return window;
    }

    private static bool Joined()
    {
      // Joined needs both the game rules from the room and a local player among the client's
      // spawned tanks; an empty spawn list counts as not joined.
      return App.NetworkManager.GameRules != null && App.NetworkManager.SpawnedOnClient != null && App.NetworkManager.SpawnedOnClient.Any(t => t.isLocalPlayer);
    }

    [Fact]
    public void LevelListOffersTheCataloguesModesAndTheChosenOneIsTheRoomsBattle()
    {
      Launch(Conquest, "Data/PlayDatas/ConquestDesert");
      // Every mode and map the catalogue offers has its play data.
      Assert.Equal(6, App.PlayingModes.PlayingModes.Count);
      Assert.All(App.PlayingModes.PlayingModes, m => Assert.All(m.ModeData.PossibleMaps,
        map => Assert.Contains(App.NetworkManager.PlayDatas, p => p.Mode == m.ModeData && p.MapSceneData == map)));

      var start = Create<StartBattleController>();
      var levels = Create<LevelSelectController>(l => SetField(l, "_startBattleController", start));
      var row = Template<ModeListItem>();
      row.AddComponent<Button>();
      Keys(row.GetComponent<ModeListItem>());
      var list = Create<LevelListWindow>(w =>
      {
        SetField(w, "_listItem", row);
        SetField(w, "_levelSelectController", levels);
      });
      var items = Field<System.Collections.Generic.List<ModeListItem>>(list, "_listItems");
      // The catalogue has six modes, yet the list shows only its first four, in catalogue order.
      Assert.Equal(App.PlayingModes.PlayingModes.Take(4), items.Select(i => i.PlayingMode));
      var connecting = Connecting(list, Inactive("Tournaments").AddComponent<TournamentPanel>());
      SetField(start, "_connectingWindow", connecting);
      SetField(levels, "_connectingWindow", connecting);
      // Two frames let the new components start before a row is selected.
      Engine.RunFrames(2);

      items.Single(i => i.PlayingMode.ModeData.UniqueId == new UniqueId(Conquest)).ModeSelected();
      Assert.Equal(new UniqueId(Conquest), list.Selected.ModeData.UniqueId);
      levels.StartBattle();
      Assert.True(_game.Run(Joined, 90f));
      Assert.Equal(TankNetwork.GameMode.Conquest, App.NetworkManager.GameRules.Mode);
      // The joined match's play data is the one the room process was started with.
      Assert.Equal(Resources.Load<PlayData>("Data/PlayDatas/ConquestDesert").UniqueId, App.NetworkManager.MatchInfo.playDataId);
    }

    [Fact]
    public void TournamentBattleJoinsTheRoomRunningTheTournamentsMode()
    {
      Launch(CupMode, "Data/PlayDatas/Tournament1Desert");
      var cup = UniqueId.Parse("70c40000-0000-4000-8000-000000000001");
      var start = Create<StartBattleController>();
      var panel = Create<TournamentPanel>(p =>
      {
        SetField(p, "_startBattleController", start);
        SetField(p, "_cardItem", Create<PowerUpCardRewardItem>().gameObject);
        SetField(p, "_wins", JobsProgressionTests.ProgressBar());
        SetField(p, "_loses", JobsProgressionTests.ProgressBar());
        Keys(p);
      });
      var connecting = Connecting(Inactive("Levels").AddComponent<LevelListWindow>(), panel);
      SetField(start, "_connectingWindow", connecting);
      SetField(panel, "_connectingWindow", connecting);
      SetField(panel, "_screenManager", Utils.FindTypeTag<GameScreen.ScreenManager>());
      App.UpdateTournaments();
      Assert.True(Realtime(() => App.UserProfile.Tournaments != null));
      // Setup needs the tournaments loaded above, or the panel would have no state to show for the
      // cup.
      panel.Setup(cup);
      panel.ButtonPressed();
      // The first press only enters the tournament; the press below starts its battle.
      Assert.True(Realtime(() => Field<TournamentPanel.TournamentState>(panel, "_state") == TournamentPanel.TournamentState.InTournament));

      panel.ButtonPressed();
      Assert.True(_game.Run(Joined, 90f));
      Assert.Equal(cup, App.NetworkManager.Tournament.UniqueId);
      Assert.Equal(new UniqueId(CupMode), App.NetworkManager.PlayDatas[App.NetworkManager.MatchInfo.playDataId].ModeId);
      Assert.Equal(1, _game.User.Tournaments[cup.ToString()].MatchesStarted);
    }
  }
}
