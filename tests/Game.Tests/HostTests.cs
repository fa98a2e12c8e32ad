using System;
using System.IO;
using Host;
using Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class HostTests : IDisposable
  {
    // App, TankNetworkManager and the other components of the main scene are still out of the build.
    private const string Pending = "the main scene's components don't build yet";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "host-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
      Engine.Reset();
      Directory.Delete(_folder, true);
    }

    private static bool RunUntil(Milestones milestones, string milestone)
    {
      return Engine.RunUntil(() =>
      {
        // Each simulated frame gives the network threads a moment of real time.
        System.Threading.Thread.Sleep(1);
        milestones.Poll();
        return milestones.Reached(milestone);
      }, 60f);
    }

    [Fact]
    public void FirstLaunchPlaysTheOfflineTutorialBattleAgainstBots()
    {
      Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder }, null);

      Assert.True(milestones.Reached(Milestones.FirstLaunch));
      Assert.True(RunUntil(milestones, Milestones.OfflineBattle));
      Assert.Equal(7, milestones.Bots);

      // The bots' AI drives them off their spawn points.
      var bots = UnityEngine.Object.FindObjectsOfType<AIControllerClient>();
      var start = System.Array.ConvertAll(bots, b => b.transform.position);
      Engine.RunFrames(150);
      Assert.Contains(bots, b => Vector3.Distance(b.transform.position, start[System.Array.IndexOf(bots, b)]) > 1f);
    }

    [Fact]
    public void FirstLaunchTutorialBattleCreatesTheUserAndOpensTheGarage()
    {
      using (var server = new ServerStandIn(new ServerOptions()))
      {
        server.Start();
        Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = server.GateUrl }, null);
        Assert.True(RunUntil(milestones, Milestones.OfflineBattle));

        // The player taps the intro, drives, aims at the enemy tank ahead and fires until it is destroyed.
        var flow = UnityEngine.Object.FindObjectOfType<OnboardingFlow>();
        flow.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        Vector2 stick = UnityEngine.Object.FindObjectOfType<VirtualJoystick>().transform.position;
        Input.SetTouches(new Touch { fingerId = 0, position = stick, phase = TouchPhase.Began });
        Engine.RunFrames(1);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Moved });
        Engine.RunFrames(20);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Ended });
        Engine.RunFrames(1);
        Input.SetTouches();
        var player = GameObject.Find("Rockie").GetComponent<TankController>();
        var enemy = GameObject.Find("Dagger").GetComponent<TankController>();
        var input = UnityEngine.Object.FindObjectOfType<InputController>();
        var reward = UnityEngine.Object.FindObjectOfType<GameHud>().transform.Find("TutorialReward").gameObject;
        Assert.True(Engine.RunUntil(() =>
        {
          Vector3 aim = enemy.transform.position - player.transform.position;
          input.ForceInput(Quaternion.LookRotation(aim).eulerAngles.y - player.transform.eulerAngles.y);
          input.FirePress(true);
          return reward.activeSelf;
        }, 120f));
        Assert.True(App.UserProfile.TutorialDone);

        // Continue: no user yet, so the connection screen creates one, then the garage opens.
        reward.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        Engine.RunRealtime(60f, () =>
        {
          milestones.Poll();
          return milestones.Reached(Milestones.ServerSyncDone) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menus";
        });
        Assert.Equal("Menus", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        string userId = BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString();
        Assert.True(server.State.Users.ContainsKey(userId));
        Assert.True(server.State.Users[userId].TutorialFlags["finishedTutorial"]);
      }
    }

    [Fact]
    public void ReturningLaunchSyncsWithTheServer()
    {
      using (var server = new ServerStandIn(new ServerOptions()))
      {
        server.Start();
        var user = server.State.CreateUser();
        user.TutorialFlags["finishedTutorial"] = true;
        string userId = user.Id;
        Engine.Initialize(_folder);
        BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(userId);

        Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = server.GateUrl }, null);

        Assert.True(milestones.Reached(Milestones.ReturningLaunch));
        Assert.True(RunUntil(milestones, Milestones.ServerSyncDone));
        Assert.Equal("Menus", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
      }
    }
  }
}
