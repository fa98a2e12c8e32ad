using System;
using System.Collections.Generic;
using System.Linq;
using Server;
using SimpleJson;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
  // The bot check (captcha) on the way to a match, against the server stand-in's bot flag.
  public class JobsBotCheckTests
  {
    private const string TeamMode = "30de0000-0000-4000-8000-000000000001";

    /// <summary>A returning player, flagged as a bot, whose matchmaking answers the room server from its settings.</summary>
    private static GameFixture FlaggedGame(bool clan = false)
    {
      var game = new GameFixture((server, user) =>
      {
        user.TotalBattles = 5;
        user.BotFlag = true;
        if (clan)
        {
          var legion = new Server.State.ClanRecord
          {
            Id = server.State.NewId(), Name = "Bot Watch", OwnerId = user.Id, Pattern = "ba490000-0000-4000-8000-000000000001",
            Background = "ba4b0000-0000-4000-8000-000000000001", MinimumRank = user.RankId
          };
          server.State.Clans.All[legion.Id] = legion;
          server.State.Clans.Join(legion, user, Server.State.ClanRecord.OwnerLevel);
        }
      });
      if (!game.Sync())
      {
        game.Dispose();
        Assert.Fail("no sync");
      }
      // The menus' screen manager, with the garage as its root screen.
      var screens = GameFixture.ScreenManager();
      GameFixture.SetField(screens, "_garageScreen", new GameObject("Garage").AddComponent<GameScreen.UIScreen>());
      GameFixture.SetField(screens, "_showScreenEvent", new GameScreen.ShowScreenEvent());
      GameFixture.SetField(screens, "_hideScreenEvent", new GameScreen.HideScreenEvent());
      return game;
    }

    /// <summary>The find-match controller as the menus hold it, its captcha window wired to the bot detector as in the scene.</summary>
    private static StartBattleController FindMatchController(out CaptchaWindow captcha)
    {
      var start = GameFixture.Create<StartBattleController>();
      captcha = Captcha(GameFixture.Field<BotDetectorController>(start, "_botDetector"));
      return start;
    }

    private static CaptchaWindow Captcha(BotDetectorController detector)
    {
      var captcha = GameFixture.Field<CaptchaWindow>(detector, "_captchaWindow");
      GameFixture.Field<CaptchaWindow.VerifyCaptchaEvent>(captcha, "_verifyAction").AddListener(detector.VerifyCaptcha);
      captcha.gameObject.SetActive(false);
      return captcha;
    }

    /// <summary>What the player reads in the captcha image the window fetched: the code the server drew for it.</summary>
    private static string CaptchaCode(GameFixture game)
    {
      var captcha = GameFixture.Field<Server.Http.Captcha>(game.Server, "_captcha");
      return GameFixture.Field<Dictionary<string, string>>(captcha, "_answers")[game.User.PublicId];
    }

    private static void Answer(CaptchaWindow captcha, string answer)
    {
      GameFixture.Field<InputField>(captcha, "_inputField").text = answer;
      captcha.Verify();
    }

    private static bool ImageShown(CaptchaWindow captcha)
    {
      return captcha.gameObject.activeSelf && GameFixture.Field<Image>(captcha, "_captchaImage").sprite != null && GameFixture.Field<Button>(captcha, "_okButton").interactable;
    }

    [Fact]
    public void FlaggedPlayerSolvesTheCaptchaAndTheMatchIsFound()
    {
      using (var game = FlaggedGame())
      {
        CaptchaWindow captcha;
        var start = FindMatchController(out captcha);
        start.OnFindMatch(App.PlayingModes.PlayingModes.First(m => m.ModeData.UniqueId == new UniqueId(TeamMode)));
        Assert.True(game.Run(() => ImageShown(captcha), 20f));
        var image = GameFixture.Field<Image>(captcha, "_captchaImage").sprite.texture;
        Assert.Equal(17 * 4, image.width);

        // A wrong answer: the flag stays, the error shows and a new image is fetched.
        string first = CaptchaCode(game);
        Answer(captcha, first == "0000" ? "1111" : "0000");
        Assert.True(game.Run(() => GameFixture.Field<Text>(captcha, "_errorText").gameObject.activeSelf && ImageShown(captcha), 20f));
        Assert.True(game.User.BotFlag);

        Answer(captcha, CaptchaCode(game));
        var joining = GameFixture.Field<JoinMatchWindow>(start, "_connectingWindow");
        Assert.True(game.Run(() => joining.ChosenMap != UniqueId.Empty, 20f));
        Assert.False(game.User.BotFlag);
        Assert.False(captcha.gameObject.activeSelf);
      }
    }

    [Fact]
    public void FlaggedPlayersPartyInviteWaitsForTheCaptcha()
    {
      using (var game = FlaggedGame(clan: true))
      {
        JsonObject partyUpdate = null;
        App.PartyUpdated += json => partyUpdate = json;
        var levels = GameFixture.Create<LevelSelectController>(l => GameFixture.SetField(l, "_defaultPartyMap", Resources.Load<PlayData>("Data/PlayDatas/TeamBattleDesert")));
        var captcha = Captcha(GameFixture.Field<BotDetectorController>(levels, "_botDetector"));
        levels.LevelSelect(App.PlayingModes.PlayingModes.First(m => m.ModeData.UniqueId == new UniqueId(TeamMode)));
        levels.InviteParty();
        Assert.True(game.Run(() => ImageShown(captcha), 20f));
        Assert.Null(partyUpdate);

        Answer(captcha, CaptchaCode(game));
        Assert.True(game.Run(() => partyUpdate != null, 20f));
        Assert.Equal(game.User.PublicId, FriendlyBattleParty.DeserializeParty(partyUpdate).members[0].publicId.ToString());
      }
    }

    [Fact]
    public void ThirdWrongCaptchaAnswerBansThePlayerAndResyncs()
    {
      using (var game = FlaggedGame())
      {
        CaptchaWindow captcha;
        var start = FindMatchController(out captcha);
        start.OnFindMatch(App.PlayingModes.PlayingModes.First(m => m.ModeData.UniqueId == new UniqueId(TeamMode)));
        for (int i = 0; i < 3; i++)
        {
          Assert.True(game.Run(() => ImageShown(captcha), 20f));
          Answer(captcha, "x" + CaptchaCode(game));
        }
        var banned = GameFixture.Field<GameObject>(Framework.Singleton<App>.Instance, "_banned");
        Assert.True(game.Run(() => banned.activeInHierarchy, 30f));
        Assert.False(captcha.gameObject.activeSelf);
        Assert.True(App.UserProfile.IsBanned);
      }
    }
  }
}

namespace Game.Tests
{
  /// <summary>The program run as the dedicated room server (--room-server, and --room-play-data when given a play data)
  /// in a process of its own, on the server stand-in, with an operator account that has finished the tutorials.</summary>
  internal sealed class RoomServerProcess : IDisposable
  {
    private readonly string _folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "room-server-" + Guid.NewGuid().ToString("N"));
    private readonly System.Diagnostics.Process _process;
    private readonly List<string> _output = new List<string>();
    public readonly int Port;

    public RoomServerProcess(ServerStandIn server, int port, string playData = null)
    {
      Port = port;
      var operatorAccount = server.State.CreateUser();
      foreach (string tutorial in Server.State.UserRecord.Tutorials) operatorAccount.TutorialFlags[tutorial] = true;
      System.IO.Directory.CreateDirectory(_folder);
      Engine.Initialize(_folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(operatorAccount.Id);
      var start = new System.Diagnostics.ProcessStartInfo("dotnet")
      {
        RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
      };
      foreach (string arg in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", _folder, "--gate", server.GateUrl, "--room-server", port.ToString(), "--time-limit", "120" })
        start.ArgumentList.Add(arg);
      if (playData != null)
        foreach (string arg in new[] { "--room-play-data", playData })
          start.ArgumentList.Add(arg);
      _process = System.Diagnostics.Process.Start(start);
      _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
      _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
      _process.BeginOutputReadLine();
      _process.BeginErrorReadLine();
    }

    public bool Printed(string text)
    {
      lock (_output) return _output.Any(line => line.Contains(text));
    }

    public void Dispose()
    {
      if (!_process.HasExited) _process.Kill();
      _process.WaitForExit();
      try { System.IO.Directory.Delete(_folder, true); } catch (System.IO.IOException) { }
    }
  }

  /// <summary>A match on the room server process: the game, started as the host starts it, joins the room as it does once
  /// matchmaking answers it (StartBattleController.Play), and a second player joins from a plain client.</summary>
  internal sealed class RoomMatch : IDisposable
  {
    private readonly RoomServerProcess _room;
    public readonly GameFixture Game;
    public readonly Server.State.UserRecord OtherUser;
    public readonly NetworkClient Other = new NetworkClient();
    public readonly List<InGameChatController.InGameChatMessage> OtherReceived = new List<InGameChatController.InGameChatMessage>();
    public readonly TankController Player;
    public readonly TankController OtherTank;

    /// <summary>The second player's request for its tank (UNET's AddPlayer: the player controller id).</summary>
    private class AddPlayerRequest : MessageBase
    {
      public override void Serialize(NetworkWriter writer) { writer.Write((short)0); }
    }

    public RoomMatch()
    {
      RoomServerProcess room = null;
      Server.State.UserRecord other = null;
      Game = new GameFixture((server, user) =>
      {
        int port = GameFixture.FreePort();
        GameFixture.Field<ServerOptions>(server, "_options").RoomPort = port;
        user.TotalBattles = 5;
        other = server.State.CreateUser();
        room = new RoomServerProcess(server, port);
      });
      _room = room;
      OtherUser = other;
      try
      {
        Player = Join();
        OtherTank = JoinOther();
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    /// <summary>The game, synced, joins the room once it is ready.</summary>
    private TankController Join()
    {
      Assert.True(Game.Sync());
      Assert.True(Game.Run(() => _room.Printed("Server ready"), 60f));
      GameFixture.Create<StartBattleController>().Play("127.0.0.1:" + _room.Port);
      TankController player = null;
      Assert.True(Game.Run(() => (player = App.NetworkManager.SpawnedOnClient?.FirstOrDefault(t => t.isLocalPlayer)) != null, 60f));
      return player;
    }

    /// <summary>The second player joins with its token and asks for its tank; the game sees it spawn.</summary>
    private TankController JoinOther()
    {
      bool accepted = false;
      Other.RegisterHandler(TankNetworkManager.ClientToken, msg => accepted = true);
      Other.RegisterHandler(MsgType.Connect, msg => Other.Send(TankNetworkManager.ClientToken,
        (MessageBase)Activator.CreateInstance(typeof(App).Assembly.GetType("NetworkUniqueIdMessage"), new UniqueId(OtherUser.PublicId))));
      Other.RegisterHandler(InGameChatController.ServerMessageSent, msg => OtherReceived.Add(msg.ReadMessage<InGameChatController.InGameChatMessage>()));
      Other.Connect("127.0.0.1", _room.Port);
      // The other player's own program shows the match; here its objects are not made (this process's scene is the game's).
      foreach (short type in new[] { MsgType.ObjectSpawn, MsgType.ObjectSpawnScene, MsgType.ObjectDestroy, MsgType.UpdateVars, MsgType.Owner })
        Other.RegisterHandler(type, msg => { });
      Assert.True(Game.Run(() => accepted, 20f));
      Other.Send(MsgType.AddPlayer, new AddPlayerRequest());
      TankController otherTank = null;
      Assert.True(Game.Run(() => (otherTank = App.NetworkManager.SpawnedOnClient.FirstOrDefault(t => t.UserProfile != null && t.UserProfile.Nickname == OtherUser.Name)) != null, 20f));
      return otherTank;
    }

    /// <summary>The other player says a phrase (ClientMessageSent, as its chat controller sends it).</summary>
    public void OtherSays(InGameChatController.InGameChatMessageType type)
    {
      Other.SendByChannel(InGameChatController.ClientMessageSent, new InGameChatController.InGameChatMessage { networkId = OtherTank.UserId, messageType = type }, 2);
    }

    public void Dispose()
    {
      Other.Shutdown();
      if (Framework.Singleton<App>.IsValid) App.NetworkManager.StopClient();
      Game.Dispose();
      _room.Dispose();
    }
  }

  // The in-battle quick chat between two players of a match on the room server.
  public class JobsBattleChatTests
  {
    private static InGameChatMessageItem Phrase(GameHud hud, InGameChatController.InGameChatMessageType type)
    {
      return GameFixture.Field<List<InGameChatMessageItem>>(hud, "_chatMessageItems").First(i => i.MsgType == type);
    }

    private static IEnumerable<string> Feed(GameHud hud)
    {
      return GameFixture.Field<TextFeed>(hud, "_chatFeed").GetComponentsInChildren<TextFeedLine>().Select(l => l.Text);
    }

    [Fact]
    public void QuickChatPhraseReachesTheOtherPlayerAndTheirsShowsInTheFeed()
    {
      using (var match = new RoomMatch())
      {
        var hud = Utils.FindTypeTag<GameHud>();
        // The chat button opens the phrase panel, and closes it again once a phrase is said (its leave clip's end).
        var chatButton = GameFixture.Field<Button>(hud, "_chatButton");
        var panel = GameFixture.Field<ChatPanelWindow>(hud, "_chatPanelWindow");
        GameFixture.Press(chatButton);
        Assert.True(panel.IsOpen);
        GameFixture.Press(Phrase(hud, InGameChatController.InGameChatMessageType.Nice_Shot));
        GameFixture.Press(chatButton);
        Assert.True(match.Game.Run(() => !panel.IsOpen, 2f));
        Assert.True(match.Game.Run(() => match.OtherReceived.Count == 1, 10f));
        Assert.Equal(match.Player.UserId, match.OtherReceived[0].networkId);
        Assert.Equal(InGameChatController.InGameChatMessageType.Nice_Shot, match.OtherReceived[0].messageType);
        Assert.True(match.Game.Run(() => Feed(hud).Any(l => l.Contains(">" + App.UserProfile.Nickname + "</color>: <color=\"#ffffff\">Nice shot!")), 10f));

        match.OtherSays(InGameChatController.InGameChatMessageType.Good_Game);
        string colour = match.OtherTank.Team == match.Player.Team ? "0000ff" : "ff0000";
        Assert.True(match.Game.Run(() => Feed(hud).Contains("<color=\"#" + colour + "\">" + match.OtherUser.Name + "</color>: <color=\"#ffffff\">Good game!</color>"), 10f));

        // The HUD's score button opens the scores board; its close button closes it (after its minimum open time).
        var scores = GameFixture.Field<ScoresWindow>(hud, "_scoresWindow");
        GameFixture.Press(GameFixture.Field<GameObject>(hud, "_scoreButton").transform);
        Assert.True(scores.IsOpen);
        GameFixture.Press(GameFixture.Field<GameObject>(scores, "_closeButton").transform);
        Assert.True(match.Game.Run(() => !scores.IsOpen, 5f));
      }
    }

    [Fact]
    public void QuickChatAllowsFivePhrasesAMinuteFromTheClientAndTheServerRelaysSix()
    {
      using (var match = new RoomMatch())
      {
        var hud = Utils.FindTypeTag<GameHud>();
        var chat = UnityEngine.Object.FindObjectOfType<InGameChatController>();
        var goodLuck = Phrase(hud, InGameChatController.InGameChatMessageType.Good_Luck).GetComponent<Button>();
        for (int i = 0; i < 4; i++) goodLuck.onClick.Invoke();
        Assert.Equal(0f, chat.TimeToNextMessage(match.Player.UserId));
        Assert.True(GameFixture.Field<Button>(hud, "_chatButton").interactable);
        goodLuck.onClick.Invoke();
        Assert.InRange(chat.TimeToNextMessage(match.Player.UserId), 59f, 60f);
        Assert.False(GameFixture.Field<Button>(hud, "_chatButton").interactable);
        Assert.True(GameFixture.Field<Image>(hud, "_blockChatButton").gameObject.activeSelf);
        goodLuck.onClick.Invoke();

        // The other player's client has no limit of its own: the server relays six of its eight phrases.
        for (int i = 0; i < 8; i++) match.OtherSays(InGameChatController.InGameChatMessageType.Well_Played);
        Func<short, int> received = id => match.OtherReceived.Count(m => m.networkId == id);
        Assert.True(match.Game.Run(() => received(match.Player.UserId) == 5 && received(match.OtherTank.UserId) == 6, 10f));
        Engine.RunRealtime(1f, () => received(match.Player.UserId) > 5 || received(match.OtherTank.UserId) > 6);
        Assert.Equal(5, received(match.Player.UserId));
        Assert.Equal(6, received(match.OtherTank.UserId));
      }
    }
  }
}

namespace Game.Tests
{
  // Spectating after death and the kill cam, in a last-man-standing battle (no respawn). The first battle of a
  // player is played offline against bots, where the game runs the match itself and its kills take the same path
  // (TankNetworkManager.OnKilled) as a room server's.
  public class JobsSpectatorKillCamTests
  {
    private static List<TankController> Bots
    {
      get { return App.NetworkManager.SpawnedOnClient.Where(t => !t.IsOfflineLocalPlayer).ToList(); }
    }

    private static TankController Player
    {
      get { return App.NetworkManager.SpawnedOnClient.First(t => t.IsOfflineLocalPlayer); }
    }

    /// <summary>A returning player's first battle, in last man standing against seven bots.</summary>
    private static GameFixture LastManStanding(Action<Server.ServerStandIn, Server.State.UserRecord> arrange = null)
    {
      var game = new GameFixture(arrange);
      try
      {
        Start(game);
      }
      catch
      {
        game.Dispose();
        throw;
      }
      return game;
    }

    private static void Start(GameFixture game)
    {
      Assert.True(game.Sync());
      var lastManStanding = Resources.Load<PlayData>("Data/PlayDatas/LastManStandingDesert");
      // The play datas the battle is found in (the shipped list holds the respawn modes the room server picks from).
      GameFixture.Field<List<PlayData>>(App.NetworkManager, "_playDatas").Add(lastManStanding);
      GameFixture.SetField(App.NetworkManager, "_playDataList", null);
      var start = GameFixture.Create<StartBattleController>(s => GameFixture.SetField(s, "_offlineBattle", lastManStanding));
      // The connecting window is closed (the level screen's find-match shows it).
      GameFixture.Field<JoinMatchWindow>(start, "_connectingWindow").gameObject.SetActive(false);
      start.OnFindMatch(App.PlayingModes.PlayingModes.First());
      Assert.True(game.Run(() => App.NetworkManager.GameRules != null && App.NetworkManager.SpawnedOnClient.Count == 8 && Utils.FindTypeTag<GameHud>().LocalPlayerId == Player.UserId, 60f));
      Assert.Equal(TankNetwork.GameMode.LastManStanding, App.NetworkManager.GameRules.Mode);
    }

    private static void SetBattles(int battles)
    {
      var stats = App.UserProfile.Stats;
      stats.Battles = battles;
      App.UserProfile.Stats = stats;
    }

    [Fact]
    public void LastKillOfTheMatchPlaysTheKillCamAndItsResultsLeadBackToTheMenus()
    {
      // 450 points: the match's kills make the player a Private. Two battles before (counted once the first battle has
      // started offline): this third one reaches level 2, and the first after-battle offer is due.
      using (var game = LastManStanding((server, user) => user.TotalScore = 450))
      {
        SetBattles(2);
        var hud = Utils.FindTypeTag<GameHud>();
        var canvas = GameFixture.Field<Canvas>(hud, "_canvas");
        var player = Player;
        var last = Bots.Last();
        // Power-up kills never play it: the six others fall to the player's power-ups.
        foreach (var bot in Bots.Where(b => b != last)) App.NetworkManager.PowerUpHit(player, bot, 1000f, 0);
        Assert.True(canvas.enabled);

        // The last bot, out in the open clear of the wrecks on the spawn points and one shell from death, falls to the
        // player's gun: the camera follows the shell in slow motion.
        last.transform.position = Vector3.zero;
        last.ApplyDamage(last.Energy - 1, player);
        var input = Utils.FindTypeTag<InputController>();
        Assert.True(game.Run(() =>
        {
          Vector3 aim = last.transform.position - player.transform.position;
          input.ForceInput(Quaternion.LookRotation(aim).eulerAngles.y - player.transform.eulerAngles.y);
          input.FirePress(true);
          return !canvas.enabled;
        }, 30f));
        input.FirePress(false);
        Assert.False(last.IsAlive);
        Assert.True(player.IsAlive);
        Assert.True(Time.timeScale < 1f);
        Assert.True(GameFixture.Field<GameObject>(Utils.FindTypeTag<NewKillCam>(), "_bulletObject").activeSelf);
        Assert.False(Camera.main.GetComponent<GameCamera>().enabled);

        // At its end the HUD is back at normal speed.
        Assert.True(game.Run(() => canvas.enabled, 10f));
        Assert.Equal(1f, Time.timeScale);

        // The match is over: the result board's continue opens the results window, whose open clip counts the level
        // slider to the battle; at its end the level, then the rank reached show their pop-ups, then Continue.
        var timeout = GameFixture.Field<MachResultScreen>(hud, "_timeoutScreen");
        Assert.True(game.Run(() => timeout.gameObject.activeInHierarchy, 10f));
        var results = GameFixture.Field<BattleResultsWindow>(hud, "_battleRewardWindow");
        GameFixture.Press(timeout.GetComponentInChildren<Button>());
        Assert.True(results.gameObject.activeInHierarchy);
        var rankUp = GameFixture.Field<GameObject>(GameFixture.Field<RankUpWindow>(results, "_rankUpWindow"), "_content");
        var levelUp = GameFixture.Field<GameObject>(results, "_rewardLevelUp");
        Assert.True(game.Run(() => levelUp.activeSelf, 5f));
        var continueButton = GameFixture.Field<Button>(results, "_continueButton");
        Assert.False(continueButton.gameObject.activeSelf);
        GameFixture.Press(levelUp.GetComponentInChildren<Button>());
        Assert.True(game.Run(() => rankUp.activeInHierarchy, 5f));
        GameFixture.Press(rankUp.GetComponentInChildren<Button>());
        Assert.True(game.Run(() => continueButton.gameObject.activeInHierarchy, 5f));

        // Continue first shows the offer, the tank pack; bought (the store approves the payment), the pack is delivered
        // on the server and the panel closes, and Continue goes back to the menus.
        var offer = GameFixture.Field<GameObject>(GameFixture.Field<OffersController>(results, "_offersController"), "_offer");
        GameFixture.Press(continueButton);
        Assert.True(offer.activeInHierarchy);
        BRIBEVEL.Modules.IAPModule.AndroidBillingBinding.TestApproveNextPurchase();
        GameFixture.Press(offer.transform.Find("Buy"));
        Assert.True(game.Run(() => !offer.activeSelf && game.User.Tanks.ContainsKey("7a4c0000-0000-4000-8000-000000000002"), 20f));
        GameFixture.Press(continueButton);
        Assert.True(game.Run(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menus", 20f));
      }
    }

    [Fact]
    public void DeadPlayerSpectatesTheLivingCyclesThroughThemAndDeclinesTheOfferAtTheEnd()
    {
      using (var game = LastManStanding())
      {
        // Two battles before: the first after-battle offer is due at this one's end.
        SetBattles(2);
        var hud = Utils.FindTypeTag<GameHud>();
        var bots = Bots;
        App.NetworkManager.PowerUpHit(bots[0], Player, 1000f, 0);
        Assert.False(Player.IsAlive);
        Assert.True(Player.DontRespawn);

        // The board opens on the death with its spectate button.
        var spectate = GameFixture.Field<GameObject>(GameFixture.Field<ScoresWindow>(hud, "_scoresWindow"), "_spectateVisualObject").GetComponentInChildren<Button>(true);
        Assert.True(game.Run(() => spectate.gameObject.activeInHierarchy, 2f));
        GameFixture.Press(spectate);
        var spectator = UnityEngine.Object.FindObjectOfType<SpectatorController>();
        var watched = spectator.CurrentSpectator;
        Assert.Same(App.NetworkManager.SpawnedOnClient.First(t => t.IsAlive), watched);
        Assert.Equal(watched.UserProfile.Nickname, GameFixture.Field<Text>(hud, "_spectatingNickname").text);

        // Next and previous skip the dead, and wrap round the list.
        var living = App.NetworkManager.SpawnedOnClient.Where(t => t.IsAlive).ToList();
        App.NetworkManager.PowerUpHit(bots[0], living[1], 1000f, 0);
        var next = GameFixture.Field<GameObject>(hud, "_nextSpectatorButton").transform;
        var prev = GameFixture.Field<GameObject>(hud, "_prevSpectatorButton").transform;
        GameFixture.Press(next);
        Assert.Same(living[2], spectator.CurrentSpectator);
        GameFixture.Press(prev);
        Assert.Same(living[0], spectator.CurrentSpectator);
        GameFixture.Press(prev);
        Assert.Same(living.Last(), spectator.CurrentSpectator);

        // When the watched tank dies, the view moves on to the next living tank two seconds later.
        App.NetworkManager.PowerUpHit(bots[0], living.Last(), 1000f, 0);
        Assert.True(game.Run(() => spectator.CurrentSpectator != living.Last(), 5f));
        Assert.Same(living[0], spectator.CurrentSpectator);
        Assert.Equal(living[0].UserProfile.Nickname, GameFixture.Field<Text>(hud, "_spectatingNickname").text);

        // The last bots fall and the match ends: past the level-up, Continue shows the offer, whose close button comes
        // after five seconds, declines it and goes back to the menus.
        foreach (var bot in App.NetworkManager.SpawnedOnClient.Where(t => t.IsAlive && t != bots[0]).ToList()) App.NetworkManager.PowerUpHit(bots[0], bot, 1000f, 0);
        var timeout = GameFixture.Field<MachResultScreen>(hud, "_timeoutScreen");
        Assert.True(game.Run(() => timeout.gameObject.activeInHierarchy, 15f));
        GameFixture.Press(timeout.GetComponentInChildren<Button>());
        var results = GameFixture.Field<BattleResultsWindow>(hud, "_battleRewardWindow");
        var levelUp = GameFixture.Field<GameObject>(results, "_rewardLevelUp");
        Assert.True(game.Run(() => levelUp.activeSelf, 5f));
        GameFixture.Press(levelUp.GetComponentInChildren<Button>());
        var continueButton = GameFixture.Field<Button>(results, "_continueButton");
        Assert.True(game.Run(() => continueButton.gameObject.activeInHierarchy, 5f));
        var offers = GameFixture.Field<OffersController>(results, "_offersController");
        var close = GameFixture.Field<GameObject>(offers, "_closeButton");
        GameFixture.Press(continueButton);
        Assert.True(GameFixture.Field<GameObject>(offers, "_offer").activeInHierarchy);
        Assert.False(close.activeSelf);
        Assert.True(game.Run(() => close.activeInHierarchy, 6f));
        GameFixture.Press(close.transform);
        Assert.True(game.Run(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menus", 20f));
      }
    }
  }
}
