using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using GameScreen;
using Host;
using Server;
using Server.State;
using Snapshot;
using TalroDor.SharingSystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
  // Job 46: the garage's screenshot button (remote config "Screenshot" and more than six battles), the non-AR snapshot
  // screen with the player's tank driven by the joystick, and its shared capture.
  public class JobsSnapshotTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs-snapshot-" + Guid.NewGuid().ToString("N"));
    private ServerStandIn _server;

    public void Dispose()
    {
      Input.SetTouches();
      Engine.Reset();
      if (_server != null) _server.Stop();
      if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>A returning player with the given battles, synced with the server stand-in whose remote config
    /// the caller may change first. (Boot as in HostTests; the shared fixture was not on main yet.)</summary>
    private void Launch(int battles, Action<ServerStandIn> prepare = null)
    {
      _server = new ServerStandIn(new ServerOptions());
      _server.Start();
      UserRecord user = _server.State.CreateUser();
      user.TotalBattles = battles;
      foreach (string tutorial in UserRecord.Tutorials) user.TutorialFlags[tutorial] = true;
      if (prepare != null) prepare(_server);
      Engine.Initialize(_folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(user.Id);
      Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = _server.GateUrl }, null);
      Assert.True(Until(() => { milestones.Poll(); return milestones.Reached(Milestones.ServerSyncDone); }));
    }

    private static bool Until(Func<bool> condition)
    {
      // Real time: the server's replies come over sockets.
      Engine.RunRealtime(30f, condition);
      return condition();
    }

    private static void Set(object target, string field, object value)
    {
      target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }

    private static GameObject Child(GameObject parent, string name)
    {
      var go = new GameObject(name);
      go.transform.SetParent(parent.transform, false);
      return go;
    }

    /// <summary>The object as the menus scene holds it: built inactive, references filled, then woken.</summary>
    private static T Create<T>(Action<T> wire = null) where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      go.SetActive(false);
      T component = go.AddComponent<T>();
      if (wire != null) wire(component);
      Engine.AssignPlaceholders(go);
      go.SetActive(true);
      return component;
    }

    [Fact]
    public void Job46ScreenshotButtonOpensTheSnapshotScreenDrivesTheTankAndSharesTheCapture()
    {
      // The operator turns the screenshot on in the live remote config.
      Launch(7, server => server.RemoteConfig.Values["Screenshot"] = JsonNode.Parse("{\"Enabled\":true,\"IOSArEnabled\":false}"));
      Assert.True(Until(SnapshotConfig.ScreenshotEnabled));
      new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();

      // The non-AR snapshot screen: its window holds the controller, the joystick (with the input controller), the
      // pose controller and the share controls; the tank prefab is the controller's to spawn.
      var window = new GameObject("SnapshotWindow", typeof(RectTransform), typeof(Canvas));
      window.SetActive(false);
      var snapshot = window.AddComponent<SnapshotController>();
      GameObject joystick = Child(window, "Joystick");
      joystick.tag = "InputController";
      var stick = Child(joystick, "Stick");
      stick.AddComponent<RectTransform>();
      var input = joystick.AddComponent<InputController>();
      Set(input, "_virtualJoystick", stick.AddComponent<VirtualJoystick>());
      var share = Child(window, "Share").AddComponent<VSSHAREController>();
      Set(snapshot, "_joystick", joystick);
      Set(snapshot, "_inputController", input);
      Set(snapshot, "_poseController", Child(window, "Pose").AddComponent<PoseController>());
      Set(snapshot, "_vsshareController", share);
      Set(snapshot, "_tankControllerAsset", Resources.Load<GameObject>("Prefabs/Snapshot/SnapshotTank"));
      Engine.AssignPlaceholders(window);
      var screen = Create<UIScreen>(s => Set(s, "_windows", new List<Window> { window.AddComponent<Window>() }));

      // The garage screen with its side bar, shown first by the menus' screen manager; the side bar's screenshot button
      // calls the screenshot proxy.
      var screens = new GameObject("ScreenManager");
      screens.SetActive(false);
      var manager = screens.AddComponent<ScreenManager>();
      var proxy = Create<ScreenshotProxy>(p => { Set(p, "_screenManager", manager); Set(p, "_screenshotNoARScreen", screen); });
      var button = new GameObject("ScreenshotButton", typeof(RectTransform)).AddComponent<Button>();
      button.onClick.AddListener(proxy.GotoSnapshot);
      var sideBar = Create<GarageSideBar>(b => Set(b, "_screenshotButton", button.gameObject));
      Set(manager, "_garageScreen", Create<UIScreen>(s => Set(s, "_windows", new List<Window> { sideBar })));
      Set(manager, "_showScreenEvent", new ShowScreenEvent());
      Set(manager, "_hideScreenEvent", new HideScreenEvent());
      screens.SetActive(true);
      Engine.RunFrames(1);
      Assert.True(button.gameObject.activeSelf);

      // The button opens the screen, which loads and spawns the player's tank; the mode button hands it to the joystick.
      button.onClick.Invoke();
      Assert.False(sideBar.gameObject.activeSelf);
      Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<SnapshotTankController>() != null));
      var tank = UnityEngine.Object.FindObjectOfType<SnapshotTankController>();
      Assert.NotNull(tank.TankBody);
      snapshot.ToogleControllerMode();
      Vector2 centre = stick.transform.position;
      Input.SetTouches(new Touch { fingerId = 0, position = centre, phase = TouchPhase.Began });
      Engine.RunFrames(1);
      Input.SetTouches(new Touch { fingerId = 0, position = centre + Vector2.up * 50f, phase = TouchPhase.Moved });
      Engine.RunFrames(30);
      Input.SetTouches();
      Assert.True(tank.transform.position.magnitude > 1f, "tank at " + tank.transform.position);

      // Camera button, then capture: the capture is written and the share button opens.
      share.PrepareScreenshot();
      Engine.RunFrames(2);
      Assert.False(tank.enabled);
      share.TakeScreenshot();
      Assert.True(Until(() => VSSHARE.ButtonState == ButtonShareState.Open));
      byte[] png = File.ReadAllBytes(VSSHARE.LastScreenshotPath);
      Assert.StartsWith(Path.Combine(Application.persistentDataPath, "Screenshots"), VSSHARE.LastScreenshotPath);
      Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
      Assert.Equal(Screen.width, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
      Assert.True(tank.enabled);
    }

    [Theory]
    [InlineData(6, true, false)]
    [InlineData(7, true, true)]
    [InlineData(7, false, false)]
    public void ScreenshotButtonShowsWithTheRemoteConfigOnAndMoreThanSixBattles(int battles, bool enabled, bool shown)
    {
      Launch(battles, server => server.RemoteConfig.Values["Screenshot"] = new JsonObject { ["Enabled"] = enabled });
      Assert.True(Until(() => SnapshotConfig.ScreenshotEnabled() == enabled));
      Assert.Equal(battles > 6, SnapshotConfig.PlayedEnoughBattles);

      var button = new GameObject("ScreenshotButton");
      Create<GarageSideBar>(b => Set(b, "_screenshotButton", button));
      Assert.Equal(shown, button.activeSelf);
    }
  }
}
