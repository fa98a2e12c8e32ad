/*
 * Exercises the client's connection path against the in-process server: a full resync from a first
 * launch, how gate replies and request replies are classified, and how the reconnect delay grows.
 * The tests share nothing. Only the first builds a server, and the reply test calls the client's
 * private check directly through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using Host;
using SimpleJson;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class ConnectTests
  {
    /// <summary>
    /// A first launch has no user in the keychain, so the resync has to create one on the server.
    /// The test then checks that the keychain, the profile and the server agree on that user.
    /// </summary>
    [Fact]
    public void ResyncWithNoStoredUserCreatesOneThroughTheGateStoresItAndLoadsItOnTheServerClock()
    {
      using (var game = GameFixture.FirstLaunch(true))
      {
        TimeSpan ahead = TimeSpan.FromHours(2);
        // Shifts the server's clock two hours ahead. For example, a league reset the server stamps
        // at 12:00 on its own clock should reach the profile as 10:00 local time, which the last
        // assertion checks within a minute.
        game.Server.State.Clock = () => DateTime.UtcNow + ahead;
        var warnings = new System.Collections.Generic.List<string>();
        // Only warnings are kept. The handler is attached before the resync, so warnings logged
        // during the sync land in the list.
        Application.LogCallback log = (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
        Application.logMessageReceived += log;

        App.ResyncServer();

        Assert.True(game.Run(() => game.Milestones.Reached(Milestones.ServerSyncDone)));
        // Detached once the sync milestone is reached, so later logging no longer feeds this list.
        Application.logMessageReceived -= log;
        // The catalogue came from the CDN at the gate, not from the fallback.
        Assert.DoesNotContain(warnings, w => w.Contains("CDN download failed"));
        // Exactly one user must exist on the server, which shows the resync created one and did
        // not create a second.
        var user = Assert.Single(game.Server.State.Users.Values);
        Assert.Equal(user.Id, BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString());
        Assert.Equal(user.PublicId, App.UserProfile.PublicId.ToString());
        // Server times arrive moved to the local clock.
        Assert.InRange((user.NextLeagueReset - ahead - App.UserProfile.NextLeagueReset).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
      }
    }

    [Fact]
    public void GateStatusAndReplyCodesDecideTheConnection()
    {
      // Builds a gate reply in which only the status varies. Host, port and staging gate stay
      // fixed, so each status can be checked on its own.
      Func<string, MetagameHandlerClient.GateConnectionResult> gate = status =>
        new MetagameHandlerClient.GateConnectionResult((JsonObject)SimpleJson.SimpleJson.DeserializeObject(
          "{\"host\":\"127.0.0.1\",\"port\":1,\"status\":\"" + status + "\",\"stagingGate\":\"http://127.0.0.1:2\"}"));
      Assert.Equal(MetagameHandlerClient.ConnectionResult.WrongVersion, gate("update_available").Status);
      Assert.Equal(MetagameHandlerClient.ConnectionResult.Maintenance, gate("maintenance").Status);
      // "newer" is the only status here that also carries a URL. The staging gate from the reply
      // becomes the redirect target.
      Assert.Equal(MetagameHandlerClient.ConnectionResult.Redirect, gate("newer").Status);
      Assert.Equal("http://127.0.0.1:2", gate("newer").RedirectGateUrl);
      Assert.Equal(MetagameHandlerClient.ConnectionResult.Success, gate("ok").Status);

      var client = new GameObject("client").AddComponent<MetagameHandlerClient>();
      MethodInfo succeeded = typeof(MetagameHandlerClient).GetMethod("Succeeded", BindingFlags.Instance | BindingFlags.NonPublic);
      // Succeeded is private, so it is called through reflection on a live component with the
      // parsed JSON.
      Func<string, bool> reply = json => (bool)succeeded.Invoke(client, new object[] { SimpleJson.SimpleJson.DeserializeObject(json) });
      Assert.True(reply("{}"));
      // A reply with no code and a code below 400 both pass. Code 400 with an error text fails.
      Assert.True(reply("{\"code\":399}"));
      Assert.False(reply("{\"code\":400,\"error\":\"user mismatch\"}"));
      // A null reply raises TimeoutException. Reflection wraps it in TargetInvocationException, so
      // the inner exception is what gets checked.
      var e = Assert.Throws<TargetInvocationException>(() => succeeded.Invoke(client, new object[] { null }));
      Assert.IsType<TimeoutException>(e.InnerException);
    }

    [Fact]
    public void RetryDelaysGrowBySecondsUpToTenWithUpToFourOfJitter()
    {
      using (GameFixture.FirstLaunch())
      {
        App app = UnityEngine.Object.FindObjectOfType<App>();
        MethodInfo next = typeof(App).GetMethod("NextRetryDelay", BindingFlags.Instance | BindingFlags.NonPublic);

        // Twelve calls on the same App, so each call sees the retry state the previous one left
        // behind. Twelve goes past the cap reached at the tenth call.
        float[] delays = Enumerable.Range(0, 12).Select(_ => (float)next.Invoke(app, null)).ToArray();

        for (int i = 0; i < delays.Length; i++)
        {
          // Call i+1 waits i+1 seconds capped at 10, plus up to 4 seconds of jitter. For example,
          // the first call gives 1–5 seconds and the twelfth gives 10–14.
          Assert.InRange(delays[i], Math.Min(i + 1, 10), Math.Min(i + 1, 10) + 4f);
        }
      }
    }
  }
}
