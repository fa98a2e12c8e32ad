using System;
using System.Collections.Generic;
using System.IO;
using AssetSystem;
using Host;
using Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // Job 51: content download.
  public class JobsAssetsTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jobs-assets-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
      Engine.Reset();
      Directory.Delete(_folder, true);
    }

    [Fact]
    public void QueuedTankBundleIsDownloadedFromTheGateAndPausedInBattle()
    {
      using (var server = new ServerStandIn(new ServerOptions()))
      {
        server.Start();
        var user = server.State.CreateUser();
        user.TutorialFlags["finishedTutorial"] = true;
        Engine.Initialize(_folder);
        BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(user.Id);

        Milestones milestones = MainScene.Build(new HostOptions { DataFolder = _folder, GateUrl = server.GateUrl }, null);
        var loaded = new List<string>();
        AssetManager.AssetBundleLoaded += (name, downloaded) => loaded.Add(name + (downloaded ? " downloaded" : ""));
        var titanGarage = new AssetId("prefab-tank-garage-3", 0);

        // The catalogue comes from the asset URL at start; Titan's garage prefab is in a bundle that isn't on disk yet.
        Engine.RunRealtime(30f, () => AssetManager.AssetsDataIds != null && new List<AssetsDataId>(AssetManager.AssetsDataIds).Count > 0);
        Assert.False(AssetManager.AreAssetIdsAvailable(titanGarage));

        // Once the game is connected, the queued bundle downloads in the background into the cache.
        Engine.RunRealtime(60f, () =>
        {
          milestones.Poll();
          return milestones.Reached(Milestones.ServerSyncDone) && loaded.Count > 0;
        });
        Assert.True(milestones.Reached(Milestones.ServerSyncDone));
        Assert.Equal(new[] { "tank_titan downloaded" }, loaded);
        Assert.True(AssetManager.AreAssetIdsAvailable(titanGarage));
        Assert.True(Caching.IsVersionCached("tank_titan_7d3f1a2b9c4e5d6f8a0b1c2d3e4f5a6b", Hash128.Parse("7d3f1a2b9c4e5d6f8a0b1c2d3e4f5a6b")));
        Assert.True(AssetManager.AllowBackgroundDownloads);

        App.GotoBattle(App.NetworkManager.PlayDatas[0]);
        Assert.False(AssetManager.AllowBackgroundDownloads);
      }
    }
  }
}
