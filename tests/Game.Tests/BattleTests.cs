/*
 * Tests the Catmull-Rom path builder: point counts, nodes at segment boundaries, even spacing on a
 * straight line, and a looped path closing on its first node. It also checks that a KillEvent
 * survives a NetworkWriter to NetworkReader round trip.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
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

      // Four nodes make three segments of eight points each, plus the final node: 3*8 + 1 = 25
      // points, with node i at index i*8.
      Assert.Equal(8 * 3 + 1, points.Length);
      for (var i = 0; i < nodes.Length; i++)
        Assert.True((points[i * 8] - nodes[i]).magnitude < 1e-4f);
    }

    [Fact]
    public void CatmullRomInnerSegmentOfEvenLineIsEven()
    {
      var nodes = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 4), new Vector3(0, 0, 8), new Vector3(0, 0, 12) };
      var points = Interpolate.NewCatmullRom(nodes, 3, false).ToArray();

      // With 3 each segment holds four points, so indices 4 to 8 span the middle segment from z=4
      // to z=8 in steps of exactly 1.
      for (var i = 4; i <= 8; i++)
        Assert.True((points[i] - new Vector3(0, 0, i)).magnitude < 1e-4f);
    }

    [Fact]
    public void LoopedCatmullRomEndsOnFirstNode()
    {
      var nodes = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 0, 4) };
      var points = Interpolate.NewCatmullRom(nodes, 3, true).ToArray();

      // Looping adds a segment back to the start: three segments of four points plus the closing
      // point make 13, with nodes[2] at index 2*4.
      Assert.Equal(4 * 3 + 1, points.Length);
      Assert.Equal(nodes[0], points[points.Length - 1]);
      Assert.Equal(nodes[2], points[8]);
    }

    [Fact]
    public void KillEventKeepsHitPointAndKillFieldsOnTheWire()
    {
      var sent = new TankNetwork.KillEvent { eventType = 0, whoId = 3, targetId = 5, hitPoint = new Vector3(1, 2, 3), hitNormal = Vector3.up, hitArea = 2, assistId = 7, isFirstBlood = true, isKillCam = true };
      var writer = new NetworkWriter();
      sent.Serialize(writer);
      var received = new TankNetwork.KillEvent();
      received.Deserialize(new NetworkReader(writer));

      Assert.Equal(new Vector3(1, 2, 3), received.hitPoint);
      Assert.Equal(Vector3.up, received.hitNormal);
      Assert.Equal(2, received.hitArea);
      Assert.Equal(7, received.assistId);
      Assert.True(received.isFirstBlood && received.isKillCam && !received.oneShotKill);
    }
  }
}
