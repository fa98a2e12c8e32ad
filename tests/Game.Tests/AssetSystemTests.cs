/*
 * Checks that a scene name is the path's file name without its extension. Also checks that a
 * GameObjectId finds a dictionary entry keyed by an AssetId with the same two values, but not one
 * with a different number.
 */
using AssetSystem;
using Xunit;

namespace Game.Tests
{
  public class AssetSystemTests
  {
    [Fact]
    public void SceneNameIsTheFileNameOfTheScenePath()
    {
      Assert.Equal("Menus", SceneAssetId.GetSceneNameFromFullPath("Assets/Scenes/Menus.unity"));
      Assert.Equal("Main", SceneAssetId.GetSceneNameFromFullPath("Main"));
    }

    [Fact]
    public void TypedIdsEqualThePlainIdOfTheSameAsset()
    {
      var map = new System.Collections.Generic.Dictionary<AssetId, string> { { new AssetId("abc", 100100000), "prefab" } };
      Assert.True(map.ContainsKey(new GameObjectId("abc", 100100000)));
      Assert.False(map.ContainsKey(new GameObjectId("abc", 4)));
    }
  }
}
