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
