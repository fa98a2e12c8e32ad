using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class HostTests
  {
    [Fact]
    public void FirstLaunchPlaysTheOfflineTutorialBattleAgainstBots()
    {
      using (var game = GameFixture.FirstLaunch())
      {
        // No frame has run yet, so this milestone must already hold once Build returns.
        Assert.True(game.Milestones.Reached(Milestones.FirstLaunch));
        Assert.True(game.Run(() => game.Milestones.Reached(Milestones.OfflineBattle)));
        Assert.Equal(7, game.Milestones.Bots);

        // The bots' AI drives them off their spawn points.
        var bots = UnityEngine.Object.FindObjectsOfType<AIControllerClient>();
        // Positions are taken in the same order as bots, so the IndexOf lookup below pairs each
        // bot with its own start.
        var start = System.Array.ConvertAll(bots, b => b.transform.position);
        Engine.RunFrames(150);
        Assert.Contains(bots, b => Vector3.Distance(b.transform.position, start[System.Array.IndexOf(bots, b)]) > 1f);

        // A bot fires at nothing (its tracer flies 1000 units) and dies: its body is hidden with the tracer still in
        // flight. Respawned, its body goes on polling the camera distance, and its next tracer lands and hides.
        var bot = bots[0].GetComponent<TankController>();
        var body = (TankBody)bot.TankVisual;
        var tracer = GameFixture.Field<Transform>(body, "_fakeBullet").gameObject;
        body.Shoot(bot.transform.position);
        App.NetworkManager.PowerUpHit(bots[1].GetComponent<TankController>(), bot, 1000f, 0);
        Assert.True(game.Run(() => !body.gameObject.activeSelf, 5f));
        Assert.False(tracer.activeSelf);
        Assert.True(game.Run(() => body.gameObject.activeSelf, 30f));
        bool close = GameFixture.Field<bool>(body, "_closeEnough");
        // Forces the opposite of the current value: a limit of -1 makes any distance too far, 1e6
        // makes any distance close enough.
        GameFixture.SetField(body, "_maxDistanceToCamera", close ? -1f : 1e6f);
        // The flag can only change within one second if the respawned body is still re-checking
        // the camera distance each frame.
        Assert.True(game.Run(() => GameFixture.Field<bool>(body, "_closeEnough") != close, 1f));
        // A target 30 units ahead, unlike the 1000-unit miss, lets the tracer land within the
        // one-second wait.
        body.Shoot(bot.transform.position + bot.transform.forward * 30f);
        Assert.True(game.Run(() => !tracer.activeSelf, 1f));
      }
    }

    [Fact]
    public void FirstLaunchTutorialBattleCreatesTheUserAndOpensTheGarage()
    {
      using (var game = GameFixture.FirstLaunch(true))
      {
        Assert.True(game.Run(() => game.Milestones.Reached(Milestones.OfflineBattle)));

        // The player taps the intro, drives, aims at the enemy tank ahead and fires until it is destroyed.
        var flow = UnityEngine.Object.FindObjectOfType<OnboardingFlow>();
        flow.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        Vector2 stick = UnityEngine.Object.FindObjectOfType<VirtualJoystick>().transform.position;
        // A drag on the joystick: press, move 50 pixels up and hold for 20 frames, release, then
        // clear the touches so none stays active.
        Input.SetTouches(new Touch { fingerId = 0, position = stick, phase = TouchPhase.Began });
        Engine.RunFrames(1);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Moved });
        Engine.RunFrames(20);
        Input.SetTouches(new Touch { fingerId = 0, position = stick + Vector2.up * 50f, phase = TouchPhase.Ended });
        Engine.RunFrames(1);
        Input.SetTouches();
        var player = GameObject.Find("Rockie").GetComponent<TankController>();
        var enemy = GameObject.Find("Dagger").GetComponent<TankController>();
        var input = UnityEngine.Object.FindObjectOfType<InputController>();
        var reward = UnityEngine.Object.FindObjectOfType<GameHud>().transform.Find("TutorialReward").gameObject;
        Assert.True(Engine.RunUntil(() =>
        {
          Vector3 aim = enemy.transform.position - player.transform.position;
          // The joystick input is relative, so the turret angle is the world yaw to the enemy
          // minus the player's own yaw, recomputed every frame as both tanks move.
          input.ForceInput(Quaternion.LookRotation(aim).eulerAngles.y - player.transform.eulerAngles.y);
          input.FirePress(true);
          return reward.activeSelf;
        }, 120f));
        Assert.True(App.UserProfile.TutorialDone);

        // Continue: no user yet, so the connection screen creates one, then the garage opens.
        reward.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
        // Paced in real time because the user creation and sync travel over sockets. The result is
        // not asserted here; the scene and server checks below catch a timeout.
        GameFixture.Realtime(() => game.Milestones.Reached(Milestones.ServerSyncDone) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menus", 60f);
        Assert.Equal("Menus", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // The game stored the newly created user's id in the keychain.
        string userId = BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString();
        Assert.True(game.Server.State.Users.ContainsKey(userId));
        Assert.True(game.Server.State.Users[userId].TutorialFlags["finishedTutorial"]);
      }
    }

    [Fact]
    public void ReturningLaunchSyncsWithTheServer()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Milestones.Reached(Milestones.ReturningLaunch));
        Assert.True(game.Run(() => game.Milestones.Reached(Milestones.ServerSyncDone)));
        Assert.Equal("Menus", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
      }
    }
  }
}
