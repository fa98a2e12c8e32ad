// Stand-in for Unity's coroutine handles and yield instructions.
using System;
using System.Collections;

namespace UnityEngine
{
  public class YieldInstruction
  {
  }

  /// <summary>Handle of a running coroutine; yielding it waits until the coroutine ends.</summary>
  public sealed class Coroutine : YieldInstruction
  {
    internal MonoBehaviour Owner;
    internal IEnumerator Routine;
    internal string MethodName;
    internal readonly System.Collections.Generic.Stack<IEnumerator> Stack = new System.Collections.Generic.Stack<IEnumerator>();
    internal object Waiting;
    internal float WaitUntilTime;
    internal bool WaitRealtime;
    internal bool Finished;

    internal Coroutine() { }

    public bool IsDone { get { return Finished; } }
  }

  public sealed class WaitForSeconds : YieldInstruction
  {
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) { Seconds = seconds; }
  }

  public sealed class WaitForEndOfFrame : YieldInstruction
  {
  }

  public sealed class WaitForFixedUpdate : YieldInstruction
  {
  }

  public abstract class CustomYieldInstruction : IEnumerator
  {
    public abstract bool keepWaiting { get; }
    public object Current { get { return null; } }
    public bool MoveNext() { return keepWaiting; }
    public virtual void Reset() { }
  }

  public class WaitForSecondsRealtime : CustomYieldInstruction
  {
    private readonly float _until;
    public float waitTime { get; set; }
    /// <summary>
    /// The end time is fixed when the object is constructed, so setting waitTime later does not
    /// change the wait. In Unity, waitTime decides how long the wait lasts.
    /// </summary>
    public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
    public override bool keepWaiting { get { return Time.realtimeSinceStartup < _until; } }
  }

  public sealed class WaitUntil : CustomYieldInstruction
  {
    private readonly Func<bool> _predicate;
    public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting { get { return !_predicate(); } }
  }

  public sealed class WaitWhile : CustomYieldInstruction
  {
    private readonly Func<bool> _predicate;
    public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
    public override bool keepWaiting { get { return _predicate(); } }
  }

  /// <summary>An operation that finishes later; yielding it waits until isDone.</summary>
  public class AsyncOperation : YieldInstruction
  {
    private bool _isDone;
    private float _progress;

    public bool isDone { get { return _isDone; } }
    public float progress { get { return _isDone ? 1f : _progress; } }
    public bool allowSceneActivation { get; set; } = true;
    public int priority { get; set; }

    public event Action<AsyncOperation> completed;

    protected internal void SetProgress(float value) { _progress = value; }

    protected internal void SetDone()
    {
      if (_isDone) return;
      _isDone = true;
      completed?.Invoke(this);
    }
  }
}
