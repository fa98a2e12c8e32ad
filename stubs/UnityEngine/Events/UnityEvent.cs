// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners and the
// persistent calls a scene wires (target object, method name, optional fixed argument), which run first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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
    private readonly List<KeyValuePair<Object, KeyValuePair<string, object>>> _persistent = new List<KeyValuePair<Object, KeyValuePair<string, object>>>();

    /// <summary>A call the scene wires: the target's public method of that name, with the fixed argument if one is given,
    /// else with the event's own arguments.</summary>
    public void AddPersistentListener(Object target, string methodName, object argument)
    {
      _persistent.Add(new KeyValuePair<Object, KeyValuePair<string, object>>(target, new KeyValuePair<string, object>(methodName, argument)));
    }

    /// <summary>Runs the persistent calls whose target still exists, as Unity does before the runtime listeners.</summary>
    protected void InvokePersistent(params object[] args)
    {
      foreach (var call in _persistent.ToArray())
      {
        if (call.Key == null) continue;
        object[] callArgs = call.Value.Value != null ? new[] { call.Value.Value } : args;
        MethodInfo method = call.Key.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
          .FirstOrDefault(m => m.Name == call.Value.Key && m.GetParameters().Length == callArgs.Length);
        if (method == null) throw new MissingMethodException(call.Key.GetType().Name, call.Value.Key);
        method.Invoke(call.Key, callArgs.Select((a, i) => a is IConvertible && !method.GetParameters()[i].ParameterType.IsEnum
          ? Convert.ChangeType(a, method.GetParameters()[i].ParameterType) : a).ToArray());
      }
    }

    protected void AddDelegate(Delegate d) { if (d != null) _listeners.Add(d); }

    protected void RemoveDelegate(Delegate d)
    {
      int i = _listeners.FindLastIndex(l => l.Equals(d));
      if (i >= 0) _listeners.RemoveAt(i);
    }

    /// <summary>The listeners as they were when Invoke started (listeners may change while it runs).</summary>
    protected Delegate[] Snapshot() { return _listeners.ToArray(); }

    public void RemoveAllListeners() { _listeners.Clear(); }

    public int GetPersistentEventCount() { return _persistent.Count; }
  }

  [Serializable]
  public class UnityEvent : UnityEventBase
  {
    public void AddListener(UnityAction call) { AddDelegate(call); }
    public void RemoveListener(UnityAction call) { RemoveDelegate(call); }

    public void Invoke()
    {
      InvokePersistent();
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
      InvokePersistent(arg0);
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
      InvokePersistent(arg0, arg1);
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
      InvokePersistent(arg0, arg1, arg2);
      foreach (Delegate d in Snapshot()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
    }
  }
}
