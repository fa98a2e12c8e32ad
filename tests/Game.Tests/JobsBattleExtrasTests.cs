using System;
using System.Collections.Generic;
using System.Linq;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
  // Job 45: the bot check (captcha) on the way to a match, against the server stand-in's bot flag.
  public class JobsBotCheckTests
  {
    private const string TeamMode = "30de0000-0000-4000-8000-000000000001";

    /// <summary>A returning player, flagged as a bot, whose matchmaking answers the room server from its settings.</summary>
    private static ConnectedGame FlaggedGame()
    {
      var game = new ConnectedGame((server, user) =>
      {
        var options = ConnectedGame.Field<ServerOptions>(server, "_options");
        options.RoomHost = "127.0.0.1";
        options.RoomPort = 17777;
        user.TotalBattles = 5;
        user.BotFlag = true;
      });
      Assert.True(game.Sync());
      // The menus' screen manager, with the garage as its root screen.
      var screens = ConnectedGame.ScreenManager();
      ConnectedGame.SetField(screens, "_garageScreen", new GameObject("Garage").AddComponent<GameScreen.UIScreen>());
      ConnectedGame.SetField(screens, "_showScreenEvent", new GameScreen.ShowScreenEvent());
      ConnectedGame.SetField(screens, "_hideScreenEvent", new GameScreen.HideScreenEvent());
      return game;
    }

    /// <summary>The find-match controller as the menus hold it, its captcha window wired to the bot detector as in the scene.</summary>
    private static StartBattleController FindMatchController(out CaptchaWindow captcha)
    {
      var start = ConnectedGame.Create<StartBattleController>();
      var detector = ConnectedGame.Field<BotDetectorController>(start, "_botDetector");
      captcha = ConnectedGame.Field<CaptchaWindow>(detector, "_captchaWindow");
      ConnectedGame.Field<CaptchaWindow.VerifyCaptchaEvent>(captcha, "_verifyAction").AddListener(detector.VerifyCaptcha);
      captcha.gameObject.SetActive(false);
      return start;
    }

    /// <summary>What the player reads in the captcha image the window fetched: the code the server drew for it.</summary>
    private static string CaptchaCode(ConnectedGame game)
    {
      var captcha = ConnectedGame.Field<Server.Http.Captcha>(game.Server, "_captcha");
      return ConnectedGame.Field<Dictionary<string, string>>(captcha, "_answers")[game.User.PublicId];
    }

    private static void Answer(CaptchaWindow captcha, string answer)
    {
      ConnectedGame.Field<InputField>(captcha, "_inputField").text = answer;
      captcha.Verify();
    }

    private static bool ImageShown(CaptchaWindow captcha)
    {
      return captcha.gameObject.activeSelf && ConnectedGame.Field<Image>(captcha, "_captchaImage").sprite != null && ConnectedGame.Field<Button>(captcha, "_okButton").interactable;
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
        var image = ConnectedGame.Field<Image>(captcha, "_captchaImage").sprite.texture;
        Assert.Equal(17 * 4, image.width);

        // A wrong answer: the flag stays, the error shows and a new image is fetched.
        string first = CaptchaCode(game);
        Answer(captcha, first == "0000" ? "1111" : "0000");
        Assert.True(game.Run(() => ConnectedGame.Field<Text>(captcha, "_errorText").gameObject.activeSelf && ImageShown(captcha), 20f));
        Assert.True(game.User.BotFlag);

        Answer(captcha, CaptchaCode(game));
        var joining = ConnectedGame.Field<JoinMatchWindow>(start, "_connectingWindow");
        Assert.True(game.Run(() => joining.ChosenMap != UniqueId.Empty, 20f));
        Assert.False(game.User.BotFlag);
        Assert.False(captcha.gameObject.activeSelf);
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
        var banned = ConnectedGame.Field<GameObject>(Framework.Singleton<App>.Instance, "_banned");
        Assert.True(game.Run(() => banned.activeInHierarchy, 30f));
        Assert.False(captcha.gameObject.activeSelf);
        Assert.True(App.UserProfile.IsBanned);
      }
    }
  }
}
