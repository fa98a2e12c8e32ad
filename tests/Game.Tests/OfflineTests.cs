/*
 * Calls the private GetBotDificultClient through reflection 10000 times with a fixed seed. The
 * results must come out near 10% Hard, 40% Medium and 50% Easy, with no Dummy at all.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class OfflineTests
  {
    [Fact]
    public void OfflineBotsAreHardOneTimeInTenMediumFourEasyFive()
    {
      var go = new GameObject("manager");
      go.SetActive(false);
      var manager = go.AddComponent<TankNetworkManager>();
      MethodInfo pick = typeof(TankNetworkManager).GetMethod("GetBotDificultClient", BindingFlags.Instance | BindingFlags.NonPublic);
      // A fixed seed keeps the counts the same on every run.
      UnityEngine.Random.InitState(7);

      var counts = new int[4];
      for (int i = 0; i < 10000; i++)
      {
        counts[(int)(AIControllerClient.Dificult)pick.Invoke(manager, null)]++;
      }

      Assert.Equal(0, counts[(int)AIControllerClient.Dificult.Dummy]);
      Assert.InRange(counts[(int)AIControllerClient.Dificult.Hard], 900, 1100);
      Assert.InRange(counts[(int)AIControllerClient.Dificult.Medium], 3800, 4200);
      Assert.InRange(counts[(int)AIControllerClient.Dificult.Easy], 4800, 5200);
    }
  }
}
