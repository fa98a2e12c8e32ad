using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using GameScreen;
using Snapshot;
using TalroDor.SharingSystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  // The garage's screenshot button (remote config "Screenshot" and more than six battles), the non-AR snapshot
  // screen with the player's tank driven by the joystick, and its shared capture.
  public class JobsSnapshotTests : IDisposable
  {
    private GameFixture _game;

    public void Dispose()
    {
      Input.SetTouches();
      _game.Dispose();
    }

    /// <summary>A returning player with the given battles, synced with the server stand-in whose live remote config
    /// has "Screenshot" set as given.</summary>
    private void Launch(int battles, bool screenshotEnabled)
    {
      _game = new GameFixture((server, user) =>
      {
        user.TotalBattles = battles;
        server.RemoteConfig.Values["Screenshot"] = new JsonObject { ["Enabled"] = screenshotEnabled, ["IOSArEnabled"] = false };
      });
      Assert.True(_game.Sync());
      Assert.True(Realtime(() => SnapshotConfig.ScreenshotEnabled() == screenshotEnabled));
    }

    private static GameObject Child(GameObject parent, string name)
    {
      var go = new GameObject(name);
      go.transform.SetParent(parent.transform, false);
      return go;
    }

    [Fact]
    public void ScreenshotButtonOpensTheSnapshotScreenDrivesTheTankAndSharesTheCapture()
    {
      // The operator has turned the screenshot on in the live remote config.
      Launch(7, true);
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
      SetField(input, "_virtualJoystick", stick.AddComponent<VirtualJoystick>());
      var share = Child(window, "Share").AddComponent<VSSHAREController>();
      SetField(snapshot, "_joystick", joystick);
      SetField(snapshot, "_inputController", input);
      SetField(snapshot, "_poseController", Child(window, "Pose").AddComponent<PoseController>());
      SetField(snapshot, "_vsshareController", share);
      SetField(snapshot, "_tankControllerAsset", Resources.Load<GameObject>("Prefabs/Snapshot/SnapshotTank"));
      Engine.AssignPlaceholders(window);
      var screen = Create<UIScreen>(s => SetField(s, "_windows", new List<Window> { window.AddComponent<Window>() }));

      // The garage screen with its side bar, shown first by the menus' screen manager; the side bar's screenshot button
      // calls the screenshot proxy.
      var manager = ScreenManager();
      var proxy = Create<ScreenshotProxy>(p => { SetField(p, "_screenManager", manager); SetField(p, "_screenshotNoARScreen", screen); });
      var button = new GameObject("ScreenshotButton", typeof(RectTransform)).AddComponent<Button>();
      button.onClick.AddListener(proxy.GotoSnapshot);
      var sideBar = Create<GarageSideBar>(b => SetField(b, "_screenshotButton", button.gameObject));
      SetField(manager, "_garageScreen", Create<UIScreen>(s => SetField(s, "_windows", new List<Window> { sideBar })));
      SetField(manager, "_showScreenEvent", new ShowScreenEvent());
      SetField(manager, "_hideScreenEvent", new HideScreenEvent());
      Engine.RunFrames(1);
      Assert.True(button.gameObject.activeSelf);

      // The button opens the screen, which loads and spawns the player's tank; the mode button hands it to the joystick.
      button.onClick.Invoke();
      Assert.False(sideBar.gameObject.activeSelf);
      Assert.True(Realtime(() => UnityEngine.Object.FindObjectOfType<SnapshotTankController>() != null));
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
      Assert.True(Realtime(() => VSSHARE.ButtonState == ButtonShareState.Open));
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
      Launch(battles, enabled);
      Assert.Equal(battles > 6, SnapshotConfig.PlayedEnoughBattles);

      var button = new GameObject("ScreenshotButton");
      Create<GarageSideBar>(b => SetField(b, "_screenshotButton", button));
      Assert.Equal(shown, button.activeSelf);
    }
  }
}
