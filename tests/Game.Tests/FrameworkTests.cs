/*
 * Checks the Framework helpers that coroutines build on: results and faults of CoroutineTask,
 * waiting on a task finished from another thread, the Lock's queue, and instance lookup in
 * Singleton and AutoCreateManager. Each test gets its own folder, a reset engine and a host
 * component that runs the routines. Results are read only after Engine has run frames until a task
 * reports finished.
 */
using System;
using System.Collections;
using System.IO;
using Framework;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
  public class FrameworkTests : IDisposable
  {
    public class Host : MonoBehaviour
    {
    }

    public class SceneManagerLike : Singleton<SceneManagerLike>
    {
    }

    public class AutoManager : AutoCreateManager<AutoManager>
    {
      public int Awakes;

      /// <summary>
      /// The count is taken after the base Awake, so the test can confirm Awake ran exactly once
      /// for the created instance.
      /// </summary>
      protected override void Awake()
      {
        base.Awake();
        Awakes++;
      }
    }

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));
    private readonly Host _host;

    public FrameworkTests()
    {
      Directory.CreateDirectory(_dir);
      Engine.Initialize(_dir);
      _host = new GameObject("host").AddComponent<Host>();
    }

    public void Dispose()
    {
      Engine.Reset();
      Directory.Delete(_dir, true);
    }

    /// <summary>
    /// After the given number of empty frames it yields the values in turn. Resuming past the value
    /// that ends the task hits the throw, so reaching it would fault the task.
    /// </summary>
    private static IEnumerator YieldsAfterFrames(int frames, params object[] values)
    {
      for (int i = 0; i < frames; i++) yield return null;
      foreach (object value in values) yield return value;
      throw new InvalidOperationException("the routine must have been stopped at its first result");
    }

    [Fact]
    public void CoroutineTaskResultIsTheValueOfTypeTThatEndsTheRoutine()
    {
      // "not an int" is skipped because it is not of type int, and 7 ends the routine. If 8 were
      // reached, the throw after it would fault the task.
      CoroutineTask<int> task = _host.StartTask<int>(YieldsAfterFrames(2, "not an int", 7, 8));
      Assert.False(task.IsFinished);
      Assert.True(Engine.RunUntil(() => task.IsFinished, 1f));
      Assert.False(task.IsFaulted);
      Assert.Equal(7, task.Result);
    }

    private static IEnumerator Throws()
    {
      yield return null;
      throw new TimeoutException("Disconnected");
    }

    private static IEnumerator Nested()
    {
      // The exception thrown inside the nested routine propagates into this one, so 1 is never
      // yielded.
      yield return Throws();
      yield return 1;
    }

    [Fact]
    public void ExceptionInANestedRoutineFaultsTheTask()
    {
      CoroutineTask<int> task = _host.StartTask<int>(Nested());
      Assert.True(Engine.RunUntil(() => task.IsFinished, 1f));
      Assert.True(task.IsFaulted);
      Assert.IsType<TimeoutException>(task.Exception);
      // Reading Result on a faulted task rethrows its exception.
      Assert.Throws<TimeoutException>(() => task.Result);
    }

    private static IEnumerator WaitsFor(Framework.Task inner, Action after)
    {
      yield return inner;
      after();
    }

    [Fact]
    public void YieldingATaskWaitsUntilItIsCompletedFromAnotherThread()
    {
      var request = new ActionTask<string>();
      bool after = false;
      CoroutineTask waiting = _host.StartTask(WaitsFor(request, () => after = true));
      Engine.RunFrames(5);
      Assert.False(after);

      var thread = new System.Threading.Thread(() => request.Complete("reply"));
      thread.Start();
      thread.Join();
      // Completing from another thread does not finish the task at once. It finishes on a later
      // engine frame, which the waiting routine then sees.
      Assert.False(request.IsFinished);
      Assert.True(Engine.RunUntil(() => waiting.IsFinished, 1f));
      Assert.True(after);
      Assert.Equal("reply", request.Result);
    }

    private static IEnumerator Holds(Lock l, System.Collections.Generic.List<string> log, string name)
    {
      // Disposing the wait task at the end of the using block releases the lock for the next
      // waiter.
      using (Lock.Task wait = l.GetWaitTask())
      {
        yield return wait;
        log.Add(name + " in");
        yield return null;
        yield return null;
        log.Add(name + " out");
      }
    }

    [Fact]
    public void LockLetsOneHolderInAtATimeInOrder()
    {
      var l = new Lock();
      var log = new System.Collections.Generic.List<string>();
      CoroutineTask first = _host.StartTask(Holds(l, log, "a"));
      CoroutineTask second = _host.StartTask(Holds(l, log, "b"));
      Assert.True(Engine.RunUntil(() => first.IsFinished && second.IsFinished, 1f));
      // "b" waits until "a" has released the lock, so the entries never interleave.
      Assert.Equal(new[] { "a in", "a out", "b in", "b out" }, log);
    }

    [Fact]
    public void DisposingALockReleasesItsWaiters()
    {
      var l = new Lock();
      Lock.Task holder = l.GetWaitTask();
      Lock.Task waiter = l.GetWaitTask();
      // The first request finds the lock free and is finished at once. The second has to wait
      // behind it.
      Assert.True(holder.IsFinished);
      Assert.False(waiter.IsFinished);
      l.Dispose();
      // Disposing the lock finishes the waiting task even though the holder never released.
      Assert.True(waiter.IsFinished);
    }

    [Fact]
    public void SingletonFindsTheSceneInstanceAndForgetsItWhenDestroyed()
    {
      Assert.False(Singleton<SceneManagerLike>.IsValid);
      var go = new GameObject("screens");
      SceneManagerLike instance = go.AddComponent<SceneManagerLike>();
      Assert.Same(instance, Singleton<SceneManagerLike>.Instance);
      UnityEngine.Object.Destroy(go);
      Engine.RunFrames(1);
      // Once the destroy takes effect at the end of the frame, the singleton no longer reports an
      // instance.
      Assert.False(Singleton<SceneManagerLike>.IsValid);
    }

    [Fact]
    public void AutoCreateManagerCreatesOneInstanceOnFirstUse()
    {
      Assert.False(AutoManager.IsValid);
      // The first access creates the instance on a new object named after the type. Later accesses
      // return that same instance.
      AutoManager instance = AutoManager.Instance;
      Assert.NotNull(instance);
      Assert.Same(instance, AutoManager.Instance);
      Assert.Equal(1, instance.Awakes);
      Assert.Equal("AutoManager", instance.gameObject.name);
      Assert.True(AutoManager.IsValid);
    }
  }
}
