// The engine stand-in's player loop: the one public entry that a host or a test calls to run frames.
// A frame: Start for new components (and those their Starts make), FixedUpdate steps (then WaitForFixedUpdate), Update, Invoke timers,
// coroutines, LateUpdate, end of frame (WaitForEndOfFrame, deferred destroys). Unity messages are found
// by reflection. Work posted from other threads (web requests, sockets) runs at the start of a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
  public static partial class Engine
  {
    private static readonly List<GameObject> _gameObjects = new List<GameObject>();
    private static readonly List<Object> _looseObjects = new List<Object>();
    private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
    private static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();
    private static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
    private static readonly ConcurrentQueue<Action> _posted = new ConcurrentQueue<Action>();
    private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
    private static float _fixedAccumulator;
    private static bool _initialized;
    private static Thread _mainThread;

    /// <summary>True once Application.Quit was called; the loop stops.</summary>
    public static bool QuitRequested { get; private set; }
    public static int ExitCode { get; private set; }

    /// <summary>Prepares the engine: the data folder for PlayerPrefs and Application paths, then the
    /// [RuntimeInitializeOnLoadMethod] methods of the given assemblies (BeforeSceneLoad first).</summary>
    public static void Initialize(string dataFolder, params Assembly[] assemblies)
    {
      Reset();
      if (dataFolder != null) Application.DataFolder = dataFolder;
      PlayerPrefs.Reload();
      _initialized = true;
      RunInitializers(assemblies, RuntimeInitializeLoadType.BeforeSceneLoad);
      // Only these two load types run; methods marked with any other RuntimeInitializeLoadType,
      // such as SubsystemRegistration or AfterAssembliesLoaded, are never called here, unlike
      // Unity, which calls each at its own point of startup.
      RunInitializers(assemblies, RuntimeInitializeLoadType.AfterSceneLoad);
    }

    /// <summary>Destroys every object and clears all engine state (for tests).</summary>
    public static void Reset()
    {
      foreach (GameObject go in _gameObjects.ToArray())
        if (go.transform.parent == null) Object.DestroyImmediate(go);
      _gameObjects.Clear();
      _looseObjects.Clear();
      _coroutines.Clear();
      _invokes.Clear();
      _destroyQueue.Clear();
      while (_posted.TryDequeue(out _)) { }
      _fixedAccumulator = 0f;
      QuitRequested = false;
      ExitCode = 0;
      Time.Reset();
      Physics.Reset();
      Input.Reset();
      Resources.ClearCache();
      SceneManagement.SceneManager.Reset();
      Networking.ClientScene.Reset();
      _mainThread = Thread.CurrentThread;
    }

    private static void RunInitializers(Assembly[] assemblies, RuntimeInitializeLoadType when)
    {
      foreach (Assembly asm in assemblies)
      {
        Type[] types;
        try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        foreach (Type t in types)
          foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
          {
            var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
            if (attr != null && attr.loadType == when && m.GetParameters().Length == 0) m.Invoke(null, null);
          }
      }
    }

    public static bool IsMainThread { get { return _mainThread == null || Thread.CurrentThread == _mainThread; } }

    /// <summary>Runs the action on the engine loop at the start of the next frame (thread-safe).</summary>
    public static void Post(Action action) { _posted.Enqueue(action); }

    /// <summary>Runs frames with simulated time: each frame advances the clock by deltaTime seconds.</summary>
    public static void RunFrames(int frames, float deltaTime = 1f / 30f)
    {
      for (int i = 0; i < frames && !QuitRequested; i++) Step(deltaTime);
    }

    /// <summary>Runs frames with simulated time for the given simulated seconds, or until the condition holds.</summary>
    public static bool RunUntil(Func<bool> condition, float maxSeconds, float deltaTime = 1f / 30f)
    {
      float end = Time.unscaledTime + maxSeconds;
      while (!QuitRequested && Time.unscaledTime < end)
      {
        if (condition()) return true;
        Step(deltaTime);
      }
      return condition();
    }

    /// <summary>Runs frames paced in real time (targetFrameRate) until Application.Quit, the time limit
    /// (in real seconds, 0 for none) or the stop condition.</summary>
    public static void RunRealtime(float timeLimit, Func<bool> stop = null)
    {
      var clock = Stopwatch.StartNew();
      double last = 0;
      while (!QuitRequested && (timeLimit <= 0 || clock.Elapsed.TotalSeconds < timeLimit) && (stop == null || !stop()))
      {
        double now = clock.Elapsed.TotalSeconds;
        Step((float)Math.Min(now - last, Time.maximumDeltaTime));
        last = now;
        // With no positive targetFrameRate the loop paces itself to 30 frames a second, whereas
        // Unity's default of -1 lets a standalone player run as fast as it can.
        double frame = 1.0 / Math.Max(1, Application.targetFrameRate > 0 ? Application.targetFrameRate : 30);
        double sleep = frame - (clock.Elapsed.TotalSeconds - now);
        if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
      }
    }

    /// <summary>Runs one frame of the given length in unscaled seconds.</summary>
    public static void Step(float deltaTime)
    {
      if (!_initialized) { _initialized = true; _mainThread = Thread.CurrentThread; }
      Time.frameCount++;
      Time.unscaledDeltaTime = deltaTime;
      Time.unscaledTime += deltaTime;
      // realtimeSinceStartup moves by the simulated step rather than by the wall clock, unlike
      // Unity, where it is real time; ten RunFrames steps of 0.1 add exactly 1.0 however long they
      // take.
      Time.realtimeSinceStartup += deltaTime;
      // deltaTime is not clamped to Time.maximumDeltaTime here, since only RunRealtime clamps what
      // it passes in, whereas Unity never reports a frame longer than that cap.
      Time.deltaTime = deltaTime * Time.timeScale;
      Time.time += Time.deltaTime;

      while (_posted.TryDequeue(out Action action)) Safe(action);

      RunStarts();

      _fixedAccumulator += Time.deltaTime;
      float fixedStep = Time.fixedDeltaTime;
      int steps = 0;
      while (_fixedAccumulator >= fixedStep && steps < 10)
      {
        _fixedAccumulator -= fixedStep;
        steps++;
        float savedDelta = Time.deltaTime;
        Time.inFixedTimeStep = true;
        Time.fixedTime += fixedStep;
        Time.deltaTime = fixedStep;
        Broadcast("FixedUpdate");
        Physics.Simulate(fixedStep);
        Time.inFixedTimeStep = false;
        Time.deltaTime = savedDelta;
        ResumeCoroutines(Phase.FixedUpdate);
      }
      // After ten fixed steps in one frame the leftover time is dropped, a fixed count, whereas
      // Unity bounds catch-up through Time.maximumDeltaTime; with fixedDeltaTime 0.02, a 0.5
      // second frame runs ten FixedUpdates and loses the other 0.3 seconds.
      if (steps == 10) _fixedAccumulator = 0f;

      Broadcast("Update");
      RunInvokes();
      ResumeCoroutines(Phase.Update);
      Broadcast("LateUpdate");
      ResumeCoroutines(Phase.EndOfFrame);
      ProcessDestroys();
    }

    internal static void RequestQuit(int exitCode)
    {
      if (QuitRequested) return;
      ExitCode = exitCode;
      foreach (Component c in AllComponents()) CallMessage(c, "OnApplicationQuit");
      PlayerPrefs.Save();
      QuitRequested = true;
    }

    /// <summary>Sends OnApplicationPause(paused) to every active component, as the OS pausing the app would.</summary>
    public static void SetApplicationPaused(bool paused)
    {
      foreach (Component c in AllComponents()) CallMessage(c, "OnApplicationPause", paused);
    }

    /// <summary>Sends OnApplicationFocus(focus) to every active component.</summary>
    public static void SetApplicationFocus(bool focus)
    {
      foreach (Component c in AllComponents()) CallMessage(c, "OnApplicationFocus", focus);
    }

    // ----- registry -----

    internal static void Register(GameObject go) { lock (_gameObjects) _gameObjects.Add(go); }

    /// <summary>Tracks an object that isn't in a scene (ScriptableObject, assets) for FindObjectsOfType.</summary>
    internal static void RegisterLoose(Object o) { lock (_looseObjects) _looseObjects.Add(o); }

    internal static IEnumerable<GameObject> AllGameObjects()
    {
      lock (_gameObjects) return _gameObjects.Where(g => !g._destroyed).ToArray();
    }

    internal static IEnumerable<Object> LooseObjects()
    {
      lock (_looseObjects) return _looseObjects.Where(o => !o._destroyed).ToArray();
    }

    private static IEnumerable<Component> AllComponents()
    {
      foreach (GameObject go in AllGameObjects())
      {
        if (!go.activeInHierarchy) continue;
        foreach (Component c in go.ComponentsList.ToArray())
          if (c && (!(c is Behaviour b) || b.enabled)) yield return c;
      }
    }

    // ----- lifecycle -----

    private static bool IsEnabled(Component c) { return !(c is Behaviour b) || b.enabled; }

    internal static void OnComponentAdded(Component c)
    {
      if (!c.gameObject.activeInHierarchy) return;
      Awake(c);
      if (!c._destroyed && IsEnabled(c)) Enable(c);
    }

    private static void Awake(Component c)
    {
      if (c._awoken) return;
      c._awoken = true;
      CallMessage(c, "Awake");
    }

    private static void Enable(Component c)
    {
      if (c._enabledCalled || c._destroyed) return;
      c._enabledCalled = true;
      CallMessage(c, "OnEnable");
    }

    private static void Disable(Component c)
    {
      if (!c._enabledCalled) return;
      c._enabledCalled = false;
      CallMessage(c, "OnDisable");
    }

    internal static void OnBehaviourEnabledChanged(Behaviour b, bool enabled)
    {
      if (enabled) { Awake(b); Enable(b); } else Disable(b);
    }

    internal static void OnHierarchyActivated(GameObject root)
    {
      var all = new List<Component>();
      CollectActive(root, all);
      foreach (Component c in all) if (!c._destroyed && c.gameObject.activeInHierarchy) Awake(c);
      foreach (Component c in all) if (!c._destroyed && c.gameObject.activeInHierarchy && IsEnabled(c)) Enable(c);
    }

    internal static void OnCloned(GameObject root)
    {
      if (root.activeInHierarchy) OnHierarchyActivated(root);
    }

    private static void CollectActive(GameObject go, List<Component> into)
    {
      if (!go.activeSelf) return;
      into.AddRange(go.ComponentsList);
      foreach (Transform child in go.transform.Children.ToArray()) CollectActive(child.gameObject, into);
    }

    internal static void OnHierarchyDeactivated(GameObject root)
    {
      var all = new List<Component>();
      CollectAll(root, all, false);
      foreach (Component c in all)
      {
        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
        Disable(c);
      }
    }

    private static void CollectAll(GameObject go, List<Component> into, bool includeInactiveChildren)
    {
      into.AddRange(go.ComponentsList);
      foreach (Transform child in go.transform.Children.ToArray())
        if (includeInactiveChildren || child.gameObject.activeSelf) CollectAll(child.gameObject, into, includeInactiveChildren);
    }

    internal static void QueueDestroy(Object obj, float delay)
    {
      if (obj._destroyQueued && delay <= 0f) return;
      obj._destroyQueued = true;
      _destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
    }

    private static void ProcessDestroys()
    {
      var due = _destroyQueue.Where(p => p.Value <= Time.time).ToList();
      foreach (var p in due) _destroyQueue.Remove(p);
      foreach (var p in due) if (!p.Key._destroyed) p.Key.DestroyNow();
    }

    internal static void DestroyGameObject(GameObject go)
    {
      var all = new List<Component>();
      CollectAll(go, all, true);
      foreach (Component c in all)
      {
        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
        CancelInvoke(c as MonoBehaviour, null);
        if (go.activeInHierarchy || c.gameObject.activeInHierarchy) Disable(c);
      }
      foreach (Component c in all)
      {
        if (c._awoken) CallMessage(c, "OnDestroy");
      }
      if (go.transform.parent != null) go.transform.SetParentRaw(null);
      foreach (Component c in all)
      {
        c._destroyed = true;
      }
      MarkTree(go);
    }

    private static void MarkTree(GameObject go)
    {
      go.MarkDestroyed();
      foreach (Transform child in go.transform.Children) MarkTree(child.gameObject);
      lock (_gameObjects) _gameObjects.Remove(go);
    }

    internal static void DestroyComponent(Component c)
    {
      if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
      if (c.gameObject.activeInHierarchy) Disable(c);
      if (c._awoken) CallMessage(c, "OnDestroy");
      c._destroyed = true;
      c.gameObject.RemoveComponentInternal(c);
    }

    /// <summary>Start for every new component, including those made by another's Start, before the frame's updates.</summary>
    private static void RunStarts()
    {
      for (bool started = true; started;)
      {
        started = false;
        foreach (Component c in AllComponents().ToArray())
        {
          if (c._started || !c._awoken || c._destroyed || !c.gameObject.activeInHierarchy || !IsEnabled(c)) continue;
          c._started = started = true;
          object result = CallMessage(c, "Start");
          if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine, "Start");
        }
      }
    }

    private static void Broadcast(string message)
    {
      foreach (Component c in AllComponents().ToArray())
      {
        if (c._destroyed || !c._started || !c.gameObject.activeInHierarchy || !IsEnabled(c)) continue;
        CallMessage(c, message);
      }
    }

    // ----- reflection -----

    internal static MethodInfo FindMethod(Type type, string name, int argCount = -1)
    {
      lock (_methods)
      {
        if (_methods.TryGetValue((type, name + "/" + argCount), out var cached)) return cached;
        MethodInfo found = null;
        for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
        {
          foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          {
            if (m.Name != name || m.IsGenericMethodDefinition) continue;
            int count = m.GetParameters().Length;
            if (argCount >= 0 && count != argCount) continue;
            if (argCount < 0 && count > 1) continue;
            found = m;
            break;
          }
        }
        _methods[(type, name + "/" + argCount)] = found;
        return found;
      }
    }

    /// <summary>Calls a Unity message on a component, if it declares one; exceptions are logged as Unity does.</summary>
    internal static object CallMessage(Component c, string name, params object[] args)
    {
      if (c._destroyed) return null;
      MethodInfo m = FindMethod(c.GetType(), name, args.Length);
      if (m == null && args.Length > 0) m = FindMethod(c.GetType(), name, 0);
      if (m == null) return null;
      try
      {
        return m.Invoke(c, m.GetParameters().Length == 0 ? null : args);
      }
      catch (TargetInvocationException e)
      {
        Debug.LogException(e.InnerException ?? e);
        return null;
      }
    }

    internal static void SendMessageTo(Component c, string name, object value)
    {
      if (c._destroyed) return;
      MethodInfo m = FindMethod(c.GetType(), name, -1);
      if (m == null) return;
      try
      {
        object result = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
        if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine, name);
      }
      catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    /// <summary>Sends a physics message (OnTriggerEnter, OnCollisionEnter, ...) to the object's components.</summary>
    public static void SendPhysicsMessage(GameObject go, string name, object arg)
    {
      foreach (Component c in go.ComponentsList.ToArray())
        if (c && IsEnabled(c) && go.activeInHierarchy) SendMessageTo(c, name, arg);
    }

    internal static object InvokeMethod(MonoBehaviour target, string name, object arg)
    {
      MethodInfo m = FindMethod(target.GetType(), name, arg == null ? -1 : 1);
      // A method name that is not found throws MissingMethodException out of
      // StartCoroutine(string) in this stub, whereas Unity logs that the coroutine couldn't be
      // started and carries on.
      if (m == null) throw new MissingMethodException(target.GetType().Name, name);
      return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
    }

    // ----- Invoke -----

    private class InvokeEntry
    {
      public MonoBehaviour Target;
      public string Method;
      public float Time;
      public float Repeat;
    }

    internal static void Invoke(MonoBehaviour target, string method, float delay, float repeat)
    {
      _invokes.Add(new InvokeEntry { Target = target, Method = method, Time = Time.time + delay, Repeat = repeat });
    }

    internal static void CancelInvoke(MonoBehaviour target, string method)
    {
      if (ReferenceEquals(target, null)) return;
      _invokes.RemoveAll(e => ReferenceEquals(e.Target, target) && (method == null || e.Method == method));
    }

    internal static bool IsInvoking(MonoBehaviour target, string method)
    {
      return _invokes.Any(e => ReferenceEquals(e.Target, target) && (method == null || e.Method == method));
    }

    private static void RunInvokes()
    {
      foreach (InvokeEntry e in _invokes.ToArray())
      {
        if (e.Time > Time.time || !_invokes.Contains(e)) continue;
        if (!e.Target) { _invokes.Remove(e); continue; }
        if (e.Repeat > 0f) e.Time += e.Repeat; else _invokes.Remove(e);
        if (!e.Target.gameObject.activeInHierarchy && e.Repeat > 0f) continue;
        MethodInfo m = FindMethod(e.Target.GetType(), e.Method, 0);
        if (m == null) { Debug.LogError("Trying to Invoke method: " + e.Target.GetType().Name + "." + e.Method + " couldn't be called."); continue; }
        try { m.Invoke(e.Target, null); }
        catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
      }
    }

    // ----- coroutines -----

    private enum Phase
    {
      FixedUpdate,
      Update,
      EndOfFrame
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
    {
      var co = new Coroutine { Owner = owner, Routine = routine, MethodName = methodName };
      if (!owner.gameObject.activeInHierarchy)
      {
        Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
        co.Finished = true;
        return co;
      }
      co.Stack.Push(routine);
      _coroutines.Add(co);
      Advance(co);
      return co;
    }

    internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
      foreach (Coroutine co in _coroutines.Where(c => ReferenceEquals(c.Owner, owner) && ReferenceEquals(c.Routine, routine)).ToArray()) Finish(co);
    }

    internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
    {
      if (routine != null && ReferenceEquals(routine.Owner, owner)) Finish(routine);
    }

    internal static void StopCoroutine(MonoBehaviour owner, string methodName)
    {
      foreach (Coroutine co in _coroutines.Where(c => ReferenceEquals(c.Owner, owner) && c.MethodName == methodName).ToArray()) Finish(co);
    }

    internal static void StopAllCoroutines(MonoBehaviour owner)
    {
      foreach (Coroutine co in _coroutines.Where(c => ReferenceEquals(c.Owner, owner)).ToArray()) Finish(co);
    }

    private static void Finish(Coroutine co)
    {
      co.Finished = true;
      co.Stack.Clear();
      _coroutines.Remove(co);
    }

    /// <summary>Runs the coroutine until it yields something that makes it wait, or ends.</summary>
    private static void Advance(Coroutine co)
    {
      while (!co.Finished)
      {
        if (co.Stack.Count == 0) { Finish(co); return; }
        IEnumerator top = co.Stack.Peek();
        bool moved;
        try
        {
          moved = top.MoveNext();
        }
        catch (Exception e)
        {
          Debug.LogException(e);
          Finish(co);
          return;
        }
        if (co.Finished) return;
        if (!moved) { co.Stack.Pop(); continue; }
        object y = top.Current;
        if (y is IEnumerator nested && !(y is CustomYieldInstruction))
        {
          co.Stack.Push(nested);
          continue;
        }
        co.Waiting = y;
        if (y is WaitForSeconds wfs) { co.WaitUntilTime = Time.time + wfs.Seconds; }
        return;
      }
    }

    private static bool IsReady(Coroutine co, Phase phase)
    {
      object w = co.Waiting;
      switch (w)
      {
        case null: return phase == Phase.Update;
        case WaitForFixedUpdate _: return phase == Phase.FixedUpdate;
        case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
        case WaitForSeconds _: return phase == Phase.Update && Time.time >= co.WaitUntilTime;
        case CustomYieldInstruction c: return phase == Phase.Update && !c.keepWaiting;
        case AsyncOperation op: return phase == Phase.Update && op.isDone;
        case Coroutine other: return phase == Phase.Update && other.Finished;
        default: return phase == Phase.Update;
      }
    }

    private static void ResumeCoroutines(Phase phase)
    {
      foreach (Coroutine co in _coroutines.ToArray())
      {
        if (co.Finished) continue;
        if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { Finish(co); continue; }
        bool ready;
        try { ready = IsReady(co, phase); }
        catch (Exception e) { Debug.LogException(e); Finish(co); continue; }
        if (ready) Advance(co);
      }
    }

    private static void Safe(Action a)
    {
      try { a(); }
      catch (Exception e) { Debug.LogException(e); }
    }
  }
}
