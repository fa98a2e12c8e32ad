using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class BattleTests
  {
    [Fact]
    public void CatmullRomPassesThroughEveryNode()
    {
      var nodes = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 2), new Vector3(8, 3, 0), new Vector3(9, 0, -5) };
      var points = Interpolate.NewCatmullRom(nodes, 7, false).ToArray();

      Assert.Equal(8 * 3 + 1, points.Length);
      for (var i = 0; i < nodes.Length; i++)
        Assert.True((points[i * 8] - nodes[i]).magnitude < 1e-4f);
    }

    [Fact]
    public void CatmullRomInnerSegmentOfEvenLineIsEven()
    {
      var nodes = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 4), new Vector3(0, 0, 8), new Vector3(0, 0, 12) };
      var points = Interpolate.NewCatmullRom(nodes, 3, false).ToArray();

      for (var i = 4; i <= 8; i++)
        Assert.True((points[i] - new Vector3(0, 0, i)).magnitude < 1e-4f);
    }

    [Fact]
    public void LoopedCatmullRomEndsOnFirstNode()
    {
      var nodes = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 0, 4) };
      var points = Interpolate.NewCatmullRom(nodes, 3, true).ToArray();

      Assert.Equal(4 * 3 + 1, points.Length);
      Assert.Equal(nodes[0], points[points.Length - 1]);
      Assert.Equal(nodes[2], points[8]);
    }
  }
}
