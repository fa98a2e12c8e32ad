using System;
using System.IO;
using System.Linq;
using Host;
using Server;
using Server.State;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // Jobs 23-29, 46-51 from the program's start: the server stand-in in-process, a returning launch synced
  // with it (App as the host builds it), then each job's classes driven as its screen drives them.
  public class JobsProgressionTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs15-" + Guid.NewGuid().ToString("N"));
    private ServerStandIn _server;
    private UserRecord _user;

    public void Dispose()
    {
      Engine.Reset();
      if (_server != null) _server.Stop();
      Directory.Delete(_folder, true);
    }

    /// <summary>A returning player with the given battles, synced with the server stand-in.</summary>
    private void Launch(int battles, Action<UserRecord> prepare = null)
    {
      _server = new ServerStandIn(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = 7777 });
      _server.Start();
      _user = _server.State.CreateUser();
      _user.TotalBattles = battles;
      foreach (string tutorial in UserRecord.Tutorials) _user.TutorialFlags[tutorial] = true;
      if (prepare != null) prepare(_user);
      Engine.Initialize(_folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(_user.Id);
      Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = _server.GateUrl }, null);
      Assert.True(Until(() => { milestones.Poll(); return milestones.Reached(Milestones.ServerSyncDone); }));
    }

    private static bool Until(Func<bool> condition)
    {
      return Engine.RunUntil(condition, 120f);
    }

    private static T Create<T>() where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      go.SetActive(false);
      T component = go.AddComponent<T>();
      Engine.AssignPlaceholders(go);
      go.SetActive(true);
      return component;
    }

    [Fact]
    public void DailyMissionRewardIsClaimedFromTheMissionsPoll()
    {
      Launch(3);
      Assert.True(Until(() => App.MissionsManager.DailyMissions != null));
      var mission = _user.DailyMissions.First(m => m.MissionId == "d1550000-0000-4000-8000-000000000001");
      mission.Progress = mission.TargetValue;

      App.MissionsManager.CollectDailyMissionReward(UniqueId.Parse(mission.MissionId));

      Assert.True(Until(() => App.UserProfile.HardCurrency == 5));
      Assert.True(mission.RewardCollected);
      Assert.Equal(5, _user.HardCurrency);
    }
  }
}
