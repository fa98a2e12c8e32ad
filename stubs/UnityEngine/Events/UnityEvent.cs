// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);
  public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
  public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
  public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

  [Serializable]
  public abstract class UnityEventBase
  {
    private readonly List<Delegate> _listeners = new List<Delegate>();

    protected void AddDelegate(Delegate d) { if (d != null) _listeners.Add(d); }

    protected void RemoveDelegate(Delegate d)
    {
      int i = _listeners.FindLastIndex(l => l.Equals(d));
      if (i >= 0) _listeners.RemoveAt(i);
    }

    /// <summary>The listeners as they were when Invoke started (listeners may change while it runs).</summary>
    protected Delegate[] Snapshot() { return _listeners.ToArray(); }

    public void RemoveAllListeners() { _listeners.Clear(); }

    public int GetPersistentEventCount() { return 0; }
  }

  [Serializable]
  public class UnityEvent : UnityEventBase
  {
    public void AddListener(UnityAction call) { AddDelegate(call); }
    public void RemoveListener(UnityAction call) { RemoveDelegate(call); }

    public void Invoke()
    {
      foreach (Delegate d in Snapshot()) ((UnityAction)d)();
    }
  }

  [Serializable]
  public abstract class UnityEvent<T0> : UnityEventBase
  {
    public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
    public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }

    public void Invoke(T0 arg0)
    {
      foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0);
    }
  }

  [Serializable]
  public abstract class UnityEvent<T0, T1> : UnityEventBase
  {
    public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
    public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }

    public void Invoke(T0 arg0, T1 arg1)
    {
      foreach (Delegate d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1);
    }
  }

  [Serializable]
  public abstract class UnityEvent<T0, T1, T2> : UnityEventBase
  {
    public void AddListener(UnityAction<T0, T1, T2> call) { AddDelegate(call); }
    public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveDelegate(call); }

    public void Invoke(T0 arg0, T1 arg1, T2 arg2)
    {
      foreach (Delegate d in Snapshot()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
    }
  }
}
