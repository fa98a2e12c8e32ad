using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Host;
using Server;
using Server.State;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
  /// <summary>The game started by the host against the server stand-in (in-process), with a stored user: a returning launch.</summary>
  internal sealed class ConnectedGame : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs13-" + Guid.NewGuid().ToString("N"));
    private readonly Milestones _milestones;

    public readonly ServerStandIn Server = new ServerStandIn(new ServerOptions());
    public readonly UserRecord User;
    public int Syncs;

    public ConnectedGame(Action<ServerStandIn, UserRecord> arrange = null)
    {
      Server.Start();
      User = Server.State.CreateUser();
      // A returning player who has played the tutorials: the game goes to the menus once synced.
      foreach (string tutorial in UserRecord.Tutorials) User.TutorialFlags[tutorial] = true;
      if (arrange != null) arrange(Server, User);
      Engine.Initialize(_folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(User.Id);
      _milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = Server.GateUrl }, null);
      App.ServerSyncDone += () => Syncs++;
    }

    /// <summary>Runs frames until the condition holds; each frame also gives the network threads a moment.</summary>
    public bool Run(Func<bool> condition, float seconds = 60f)
    {
      return Engine.RunUntil(() =>
      {
        System.Threading.Thread.Sleep(1);
        _milestones.Poll();
        return condition();
      }, seconds);
    }

    /// <summary>Runs until the count of ServerSyncDone is reached and the connect overlay is gone.</summary>
    public bool Sync(int count = 1)
    {
      var connecting = Field<Connecting>(Framework.Singleton<App>.Instance, "_connecting");
      return Run(() => Syncs >= count && connecting.Step() == 0, 150f);
    }

    public static T Field<T>(object owner, string name)
    {
      return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    public static void SetField(object owner, string name, object value)
    {
      owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(owner, value);
    }

    /// <summary>A component on a new object, its serialized references filled as its scene would; woken once active.</summary>
    public static T Create<T>(Action<T> serialized = null) where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      go.SetActive(false);
      T component = go.AddComponent<T>();
      if (serialized != null) serialized(component);
      Engine.AssignPlaceholders(component);
      go.SetActive(true);
      return component;
    }

    /// <summary>The screen manager the game's windows find by its tag.</summary>
    public static GameScreen.ScreenManager ScreenManager()
    {
      var go = new GameObject("ScreenManager") { tag = "ScreenManager" };
      return go.AddComponent<GameScreen.ScreenManager>();
    }

    public void Dispose()
    {
      Engine.Reset();
      Server.Dispose();
      try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
  }

  public class JobsAccountTests
  {
    private static App Instance { get { return Framework.Singleton<App>.Instance; } }

    private static bool Shown(string screen)
    {
      object field = typeof(App).GetField(screen, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Instance);
      GameObject go = field is Component c ? c.gameObject : (GameObject)field;
      return go.activeInHierarchy;
    }

    // Job 3: the gate's status stops the connect on its screen.
    [Theory]
    [InlineData("update_available", "_forceUpdate")]
    [InlineData("maintenance", "_maintenance")]
    public void GateStatusShowsItsScreenInsteadOfConnecting(string status, string screen)
    {
      using (var game = new ConnectedGame((server, user) => server.State.SetGateStatus(status)))
      {
        Assert.True(game.Run(() => Shown(screen)));
        game.Run(() => false, 5f);
        Assert.Equal(0, game.Syncs);
        Assert.True(Shown(screen));
      }
    }

    // Job 3: a banned user sees the countdown until the ban ends, then the game syncs.
    [Fact]
    public void BanShowsCountdownThenResyncsWhenItEnds()
    {
      using (var game = new ConnectedGame((server, user) => server.State.BanUser(user.Id, DateTime.UtcNow.AddSeconds(3))))
      {
        Assert.True(game.Run(() => Shown("_banned")));
        Text countdown = ConnectedGame.Field<BRIBEVEL.Modules.LocalizedText>(Instance, "_bannedEndTimeText").GetComponent<Text>();
        Assert.True(game.Run(() => countdown.text.StartsWith("Your ban ends in ")));
        Assert.Equal(0, game.Syncs);

        Assert.True(game.Sync());
        Assert.False(Shown("_banned"));
      }
    }

    [Fact]
    public void BanOfMoreThanAYearHidesTheEndTime()
    {
      using (var game = new ConnectedGame((server, user) => server.State.BanUser(user.Id, DateTime.UtcNow.AddDays(400))))
      {
        Assert.True(game.Run(() => Shown("_banned")));
        game.Run(() => false, 2f);
        Assert.False(ConnectedGame.Field<BRIBEVEL.Modules.LocalizedText>(Instance, "_bannedEndTimeText").gameObject.activeSelf);
      }
    }

    // Job 3: the server's kick shows its reason; the kick screen's button reconnects.
    [Theory]
    [InlineData("account share", "Your account was opened on another device")]
    [InlineData("kick", "You were disconnected from the server")]
    public void KickShowsTheReasonAndReconnects(string reason, string shown)
    {
      using (var game = new ConnectedGame())
      {
        Assert.True(game.Sync());
        Assert.Equal(1, game.Server.Kick(game.User.Id, reason));

        Assert.True(game.Run(() => Shown("_kicked")));
        Assert.Equal(shown, ConnectedGame.Field<Text>(ConnectedGame.Field<GameKick>(Instance, "_kicked"), "_text").text);

        Instance.TryReconnectAfterKick();
        Assert.True(game.Sync(2));
        Assert.False(Shown("_kicked"));
      }
    }

    [Fact]
    public void NewVersionPushResyncs()
    {
      using (var game = new ConnectedGame())
      {
        Assert.True(game.Sync());
        Assert.Equal(1, game.Server.Push(game.User.Id, "game.newVersion", new JsonObject()));
        Assert.True(game.Sync(2));
      }
    }
  }
}
