/*
 * Checks game rules on the game's own data classes, without a server. It covers clan mission
 * targets and rewards from their quadratic coefficients, looking up a rank by score in an
 * unordered list, and byte counts formatted in the total's unit. It also covers a depth-first
 * advice search that skips pruned branches, and asset bundle paths read through reflection on
 * private members. Each test builds its own objects, so no state or call order is shared between
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  // The rules the progression and content jobs rest on, through the game's own classes.
  public class JobsProgressionRulesTests
  {
    [Fact]
    public void ClanMissionLevelsAndRewardFollowTheQuadratics()
    {
      // CreateInstance is required because ClanMissionData is a ScriptableObject and cannot be
      // built with new.
      var data = ScriptableObject.CreateInstance<ClanMissionData>();
      data.MaxMissionLevel = 3;
      // With A=10, no B and C=100, the target for level n is 10·n²+100: levels 0, 1 and 2 give
      // 100, 110 and 140.
      data.AProgressEquationCoefficient = 10;
      data.CProgressEquationCoefficient = 100;
      data.ARewardEquationCoefficient = 1;
      data.BRewardEquationCoefficient = 5;
      data.CRewardEquationCoefficient = 10;
      var item = data.CreateItem();

      // Targets 100, 110, 140 (the level is clamped to max-1 = 2).
      item.AccumulatedProgress = 120;
      Assert.Equal(2, item.Level);
      Assert.Equal(110, item.GetLastTarget());
      Assert.Equal(140, item.GetNextTarget());
      // At level 2 the reward is A·n²+B·n+C = 1·4+5·2+10 = 24.
      Assert.Equal(1 * 4 + 5 * 2 + 10, item.GetReward());
      // The increment is the next level's reward (n=3: 9+15+10 = 34) minus the current 24, which
      // is 10.
      Assert.Equal(9 + 15 + 10 - 24, item.GetCurrentLevelRewardIncrement());

      // 500 passes every target, so the level reaches MaxMissionLevel and no next level is left to
      // add a reward.
      item.AccumulatedProgress = 500;
      Assert.Equal(3, item.Level);
      Assert.True(item.IsComplete());
      Assert.Equal(0, item.GetCurrentLevelRewardIncrement());
    }

    [Fact]
    public void RankByScoreIsTheHighestReachedWhateverTheListOrder()
    {
      var ranks = new List<RankData>();
      // Scores are added out of order, so the lookup cannot rely on the list being sorted.
      foreach (int score in new[] { 2000, 0, 500 })
      {
        var rank = ScriptableObject.CreateInstance<RankData>();
        // FromJsonOverwrite writes the private serialized _uniqueId, giving each rank a distinct
        // id made from its score padded to four digits.
        JsonUtility.FromJsonOverwrite("{\"_uniqueId\":\"4a4c0000-0000-4000-8000-00000000" + score.ToString("0000") + "\"}", rank);
        rank.ScoreNeeded = score;
        ranks.Add(rank);
      }
      var collection = new RankDataCollection(ranks);

      // 1999 lies between 500 and 2000, so the highest rank reached is 500. A score of -1 is below
      // the lowest rank (0) and gives null, and the top rank has no next.
      Assert.Equal(500, collection.GetByScore(1999).ScoreNeeded);
      Assert.Equal(2000, collection.GetNext(collection.GetByScore(500)).ScoreNeeded);
      Assert.Null(collection.GetByScore(-1));
      Assert.Null(collection.GetNext(collection.GetByScore(5000)));
    }

    [Fact]
    public void DownloadSizesShareTheUnitOfTheTotal()
    {
      // A negative current value yields an empty string instead of a size.
      Assert.Equal("100 / 300 B", Utils.FormatBytes(100, 300));
      Assert.Equal(string.Empty, Utils.FormatBytes(-1, 300));
      // Replace makes the check pass under cultures with a decimal comma. 3000000 shown as 2.86 MB
      // means a 1024·1024 unit, and 700000 in that unit is 0.67.
      Assert.StartsWith("0.67 / 2.86 MB", Utils.FormatBytes(700000, 3000000).Replace(',', '.'));
    }

    [Fact]
    public void AdviseGraphTakesTheFirstSuggestionDepthFirstSkippingPrunedSubtrees()
    {
      // Passing a parent to a node's constructor adds the node to that parent's edges, in creation
      // order. open.Edges[0] below relies on this.
      var root = new PrunningNode(null, () => false);
      var pruned = new PrunningNode(root, () => true);
      new SuggestionNode<string>(pruned, () => "pruned", AdviseType.NewTank);
      var open = new PrunningNode(root, () => false);
      new SuggestionNode<string>(open, () => null, AdviseType.Pattern);
      new SuggestionNode<string>(open, () => "decal", AdviseType.Decal);
      new SuggestionNode<string>(root, () => "later", AdviseType.UpgradeBuy);
      TankAdvisor.AdviseWrapper wrapper;

      // The search passes over the pruned branch and the null suggestion, then stops at "decal"
      // before reaching the later sibling on the root.
      Assert.True(new AdviseGraph(root).Advise(out wrapper));
      Assert.Equal(AdviseType.Decal, wrapper.Type);
      Assert.Equal("decal", wrapper.Suggestion);

      // A graph holding only the null suggestion gives no advice, and the wrapper stays at None.
      Assert.False(new AdviseGraph(open.Edges[0]).Advise(out wrapper));
      Assert.Equal(AdviseType.None, wrapper.Type);
    }

    [Fact]
    public void BundlesComeFromTheBaseUrlWithOneSlashOrFromTheStreamingFolder()
    {
      const System.Reflection.BindingFlags instance = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
      var go = new GameObject("AssetManager");
      // The object is made inactive before AddComponent, so the manager's Awake does not run.
      go.SetActive(false);
      var manager = go.AddComponent<AssetSystem.AssetManager>();
      var path = typeof(AssetSystem.AssetManager).GetMethod("GetAssetBundlePath", instance);
      var baseUrl = typeof(AssetSystem.AssetManager).GetField("_productionBaseUrl", instance);
      try
      {
        // With or without a trailing slash on the base url, exactly one slash must join it to the
        // bundle name.
        foreach (string url in new[] { "http://127.0.0.1:7600/bundles", "http://127.0.0.1:7600/bundles/" })
        {
          baseUrl.SetValue(manager, url);
          Assert.Equal("http://127.0.0.1:7600/bundles/tanks_scout", path.Invoke(manager, new object[] { false, "tanks_scout" }));
        }
        // A first argument of true selects the AssetBundles folder under streaming assets instead
        // of the base url.
        Assert.Equal(System.IO.Path.Combine(Application.streamingAssetsPath, "AssetBundles", "tanks_scout"), path.Invoke(manager, new object[] { true, "tanks_scout" }));
      }
      finally
      {
        // Runs in finally so the object is removed even when an assertion fails.
        Object.DestroyImmediate(go);
      }
    }
  }
}
