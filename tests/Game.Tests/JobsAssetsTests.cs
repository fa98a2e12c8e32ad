using System.Collections.Generic;
using AssetSystem;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // Content download.
  public class JobsAssetsTests
  {
    [Fact]
    public void QueuedTankBundleIsDownloadedFromTheGateAndPausedInBattle()
    {
      using (var game = new GameFixture())
      {
        var loaded = new List<string>();
        AssetManager.AssetBundleLoaded += (name, downloaded) => loaded.Add(name + (downloaded ? " downloaded" : ""));
        var titanGarage = new AssetId("prefab-tank-garage-3", 0);

        // The catalogue comes from the asset URL at start; Titan's garage prefab is in a bundle that isn't on disk yet.
        Engine.RunRealtime(30f, () => AssetManager.AssetsDataIds != null && new List<AssetsDataId>(AssetManager.AssetsDataIds).Count > 0);
        Assert.False(AssetManager.AreAssetIdsAvailable(titanGarage));

        // Once the game is connected, the queued bundle downloads in the background into the cache.
        GameFixture.Realtime(() => game.Milestones.Reached(Milestones.ServerSyncDone) && loaded.Count > 0, 60f);
        Assert.True(game.Milestones.Reached(Milestones.ServerSyncDone));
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
