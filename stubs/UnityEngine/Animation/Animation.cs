// Stand-in for Unity's animation types: AnimationCurve evaluates for real (Hermite keys); Animator and the legacy
// Animation keep state and time and fire their clips' AnimationEvents (a clip's and a controller's data are JSON files
// under Resources; a controller's transitions on bool parameters play its states); ParticleSystem is a data holder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
  public enum WrapMode
  {
    Once = 1,
    Loop = 2,
    PingPong = 4,
    Default = 0,
    ClampForever = 8,
    Clamp = 1
  }

  [Serializable]
  public struct Keyframe
  {
    [SerializeField] private float m_Time;
    [SerializeField] private float m_Value;
    [SerializeField] private float m_InTangent;
    [SerializeField] private float m_OutTangent;

    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
      m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
    }

    public float time { get { return m_Time; } set { m_Time = value; } }
    public float value { get { return m_Value; } set { m_Value = value; } }
    public float inTangent { get { return m_InTangent; } set { m_InTangent = value; } }
    public float outTangent { get { return m_OutTangent; } set { m_OutTangent = value; } }
  }

  [Serializable]
  public class AnimationCurve
  {
    [SerializeField] private Keyframe[] m_Curve;

    public AnimationCurve() { m_Curve = new Keyframe[0]; }
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

    public Keyframe[] keys
    {
      get { return (Keyframe[])m_Curve.Clone(); }
      set
      {
        m_Curve = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
        Array.Sort(m_Curve, (a, b) => a.time.CompareTo(b.time));
      }
    }

    public int length { get { return m_Curve.Length; } }
    public Keyframe this[int index] { get { return m_Curve[index]; } }
    public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
    public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

    public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }

    public int AddKey(Keyframe key)
    {
      foreach (Keyframe k in m_Curve) if (k.time == key.time) return -1;
      var list = new List<Keyframe>(m_Curve) { key };
      list.Sort((a, b) => a.time.CompareTo(b.time));
      m_Curve = list.ToArray();
      return list.IndexOf(key);
    }

    public void RemoveKey(int index)
    {
      var list = new List<Keyframe>(m_Curve);
      list.RemoveAt(index);
      m_Curve = list.ToArray();
    }

    public int MoveKey(int index, Keyframe key)
    {
      RemoveKey(index);
      return AddKey(key);
    }

    /// <summary>Cubic Hermite interpolation between the keys around the time; clamped outside them.</summary>
    public float Evaluate(float time)
    {
      Keyframe[] k = m_Curve;
      if (k.Length == 0) return 0f;
      float first = k[0].time, last = k[k.Length - 1].time;
      // Only Loop wraps here, and PingPong clamps to the end keys like ClampForever, whereas Unity
      // mirrors the curve for PingPong.
      if (time > last && postWrapMode == WrapMode.Loop && last > first) time = first + Mathf.Repeat(time - first, last - first);
      else if (time < first && preWrapMode == WrapMode.Loop && last > first) time = first + Mathf.Repeat(time - first, last - first);
      if (time <= first) return k[0].value;
      if (time >= last) return k[k.Length - 1].value;
      int i = 0;
      while (i < k.Length - 2 && time > k[i + 1].time) i++;
      Keyframe a = k[i], b = k[i + 1];
      float dt = b.time - a.time;
      if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
      float t = (time - a.time) / dt;
      float t2 = t * t, t3 = t2 * t;
      float h00 = 2f * t3 - 3f * t2 + 1f;
      float h10 = t3 - 2f * t2 + t;
      float h01 = -2f * t3 + 3f * t2;
      float h11 = t3 - t2;
      return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
    }

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
      float tangent = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
      return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
    }

    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
      return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
    }

    public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
    {
      return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
    }
  }

  /// <summary>A call at a time of a clip; a clip's data file lists them (time, functionName, stringParameter).</summary>
  [Serializable]
  public sealed class AnimationEvent
  {
    public string functionName = "";
    public float time;
    public string stringParameter = "";
    public float floatParameter;
    public int intParameter;
    public Object objectReferenceParameter;
  }

  public sealed class AnimationClip : Object
  {
    [SerializeField] private float m_Length;
    [SerializeField] private List<AnimationEvent> m_Events = new List<AnimationEvent>();

    public float length { get { return m_Length; } }
    public float frameRate { get; set; } = 60f;
    public bool legacy { get; set; }
    public WrapMode wrapMode { get; set; }
    public AnimationEvent[] events { get { return m_Events.ToArray(); } set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); } }

    public void AddEvent(AnimationEvent evt) { m_Events.Add(evt); }

    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
    {
      // Unity stores the curve and animates the property with it; this stub keeps only the clip
      // length, taken from the curve's last key time.
      if (curve != null && curve.length > 0) m_Length = Mathf.Max(m_Length, curve[curve.length - 1].time);
    }
  }

  /// <summary>The legacy Animation component: plays a clip against the engine clock and sends the clip's events.</summary>
  public sealed class Animation : Behaviour, System.Collections.IEnumerable
  {
    private readonly List<AnimationClip> _clips = new List<AnimationClip>();
    private AnimationClip _playing;
    private float _startTime;
    private float _lastTime;

    public AnimationClip clip { get; set; }
    public bool playAutomatically { get; set; } = true;
    public WrapMode wrapMode { get; set; }
    public bool isPlaying { get { return _playing != null && isActiveAndEnabled; } }

    public bool IsPlaying(string name) { return isPlaying && _playing.name == name; }

    public void AddClip(AnimationClip clip, string newName)
    {
      clip.name = newName;
      _clips.Add(clip);
    }

    public AnimationClip GetClip(string name)
    {
      if (clip != null && clip.name == name) return clip;
      return _clips.Find(c => c.name == name);
    }

    public int GetClipCount() { return _clips.Count + (clip != null && !_clips.Contains(clip) ? 1 : 0); }

    /// <summary>
    /// Yields the added clips only, not a default clip never passed to AddClip; Unity enumerates
    /// AnimationState objects, not clips.
    /// </summary>
    public System.Collections.IEnumerator GetEnumerator() { return _clips.GetEnumerator(); }

    public bool Play() { return Start(clip); }
    /// <summary>
    /// The PlayMode is ignored, and one clip simply replaces the previous one, as there are no
    /// layers or blended states here.
    /// </summary>
    public bool Play(PlayMode mode) { return Start(clip); }
    public bool Play(string animation) { return Start(GetClip(animation)); }
    public bool Play(string animation, PlayMode mode) { return Start(GetClip(animation)); }
    public void CrossFade(string animation) { Start(GetClip(animation)); }
    /// <summary>
    /// No blending takes place: the clip starts at once and fadeLength is ignored, while Unity
    /// fades the weights over that time.
    /// </summary>
    public void CrossFade(string animation, float fadeLength) { Start(GetClip(animation)); }
    public void Stop() { _playing = null; }
    public void Stop(string name) { if (_playing != null && _playing.name == name) _playing = null; }
    public void Rewind() { _startTime = Time.time; _lastTime = -1f; }
    /// <summary>
    /// Does nothing here, while Unity samples the animated properties at the current time.
    /// </summary>
    public void Sample() { }

    private bool Start(AnimationClip c)
    {
      if (c == null) return false;
      _playing = c;
      _startTime = Time.time;
      _lastTime = -1f;
      return true;
    }

    private void OnEnable()
    {
      if (playAutomatically && clip != null && _playing == null) Start(clip);
    }

    private void OnDisable() { _playing = null; }

    private void Update()
    {
      AnimationClip c = _playing;
      if (c == null) return;
      float t = Time.time - _startTime;
      foreach (AnimationEvent e in c.events)
      {
        // Events go out through SendMessage with the string parameter or null, so their float, int
        // and object parameters never reach the receiver, unlike Unity, which passes the parameter
        // the function takes.
        if (e.time > _lastTime && e.time <= t)
          gameObject.SendMessage(e.functionName, e.stringParameter.Length > 0 ? (object)e.stringParameter : null, SendMessageOptions.DontRequireReceiver);
      }
      _lastTime = t;
      WrapMode mode = c.wrapMode != WrapMode.Default ? c.wrapMode : wrapMode;
      if (t >= c.length)
      {
        // PingPong restarts the clip as Loop does, instead of playing it backwards as in Unity.
        if (mode == WrapMode.Loop || mode == WrapMode.PingPong) { _startTime += Mathf.Max(c.length, 1e-3f); _lastTime = -1f; }
        else if (mode != WrapMode.ClampForever && _playing == c) _playing = null;
      }
    }
  }

  public enum PlayMode
  {
    StopSameLayer = 0,
    StopAll = 4
  }

  public struct AnimatorStateInfo
  {
    internal int _nameHash;
    internal float _normalizedTime;
    internal float _length;

    public bool IsName(string name) { return Animator.StringToHash(name) == _nameHash; }
    /// <summary>
    /// IsTag and loop are always false here; Unity reads both from the state in the controller.
    /// </summary>
    public bool IsTag(string tag) { return false; }
    public float normalizedTime { get { return _normalizedTime; } }
    public float length { get { return _length; } }
    public int shortNameHash { get { return _nameHash; } }
    /// <summary>
    /// Same as shortNameHash, whereas in Unity the full path hash also covers the layer name.
    /// </summary>
    public int fullPathHash { get { return _nameHash; } }
    public bool loop { get { return false; } }
  }

  /// <summary>A controller's states are its clips (a data file lists them by Resources path); the first is the default state.
  /// Its transitions (the data file's too) each name a bool parameter, a value and the state that value leads to.</summary>
  public class RuntimeAnimatorController : Object
  {
    [Serializable]
    public class Transition { public string parameter = ""; public bool value; public string state = ""; }

    [SerializeField] private AnimationClip[] m_AnimationClips = new AnimationClip[0];
    [SerializeField] private Transition[] m_Transitions = new Transition[0];

    public AnimationClip[] animationClips { get { return (AnimationClip[])m_AnimationClips.Clone(); } }

    internal string StateFor(int parameter, bool value)
    {
      Transition t = Array.Find(m_Transitions, x => Animator.StringToHash(x.parameter) == parameter && x.value == value);
      return t == null ? null : t.state;
    }
  }

  /// <summary>The Animator keeps its parameters and the state last played. A state that is a clip of its controller
  /// lasts the clip's length and sends the clip's AnimationEvents at their times, as the legacy Animation does; the
  /// default clip plays when the object is enabled. A bool set to a value that a transition of the controller names plays
  /// that transition's state (unless it is the state playing). A state with no clip lasts one second, so normalizedTime
  /// is the seconds since Play (times speed).</summary>
  public class Animator : Behaviour
  {
    private const float StateLength = 1f;
    private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
    [SerializeField] private RuntimeAnimatorController m_Controller;
    private int _stateHash;
    private float _stateStart;
    private AnimationClip _clip;
    private float _lastTime;

    public RuntimeAnimatorController runtimeAnimatorController { get { return m_Controller; } set { m_Controller = value; } }
    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public int layerCount { get { return 1; } }
    public bool isInitialized { get { return true; } }
    public bool keepAnimatorControllerStateOnDisable { get; set; }

    /// <summary>A stable hash of the name (FNV-1a), as Animator.StringToHash gives one id per name.</summary>
    public static int StringToHash(string name)
    {
      unchecked
      {
        uint h = 2166136261;
        foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
        return (int)h;
      }
    }

    public void Play(string stateName) { Play(StringToHash(stateName), -1, 0f); }
    public void Play(string stateName, int layer) { Play(StringToHash(stateName), layer, 0f); }
    public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
    public void Play(int stateNameHash) { Play(stateNameHash, -1, 0f); }
    public void Play(int stateNameHash, int layer) { Play(stateNameHash, layer, 0f); }

    /// <summary>
    /// The layer argument is ignored, since there is a single layer (layerCount is 1).
    /// </summary>
    public void Play(int stateNameHash, int layer, float normalizedTime)
    {
      _stateHash = stateNameHash;
      _clip = m_Controller == null ? null : Array.Find(m_Controller.animationClips, c => c != null && StringToHash(c.name) == stateNameHash);
      float start = (float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime) * Length;
      _stateStart = Time.time - start / (speed == 0f ? 1f : speed);
      _lastTime = start > 0f ? start : -1f;
    }

    private float Length { get { return _clip != null && _clip.length > 0f ? _clip.length : StateLength; } }

    private void OnEnable()
    {
      AnimationClip[] clips = m_Controller == null ? new AnimationClip[0] : m_Controller.animationClips;
      if (clips.Length > 0 && clips[0] != null) Play(StringToHash(clips[0].name), -1, 0f);
    }

    /// <summary>Sends the events of the playing clip that its time has passed since the last frame.</summary>
    private void Update()
    {
      AnimationClip c = _clip;
      if (c == null) return;
      float t = (Time.time - _stateStart) * speed;
      foreach (AnimationEvent e in c.events)
      {
        if (e.time > _lastTime && e.time <= t)
          gameObject.SendMessage(e.functionName, e.stringParameter.Length > 0 ? (object)e.stringParameter : null, SendMessageOptions.DontRequireReceiver);
        if (_clip != c) return;
      }
      _lastTime = t;
    }

    /// <summary>
    /// Switches state at once with no transition time, unlike Unity's cross-fade.
    /// </summary>
    public void CrossFade(string stateName, float normalizedTransitionDuration) { Play(stateName); }
    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { Play(stateName, layer); }

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
    {
      return new AnimatorStateInfo
      {
        _nameHash = _stateHash,
        _normalizedTime = (Time.time - _stateStart) * speed / Length,
        _length = Length
      };
    }

    public void StopPlayback() { }
    public void StartPlayback() { }
    public void Rebind() { _parameters.Clear(); }
    /// <summary>
    /// Only moves the state's start earlier by deltaTime, so normalizedTime jumps ahead and events
    /// passed over go out on the next Update; Unity evaluates the whole Animator by that step
    /// instead.
    /// </summary>
    public void Update(float deltaTime) { _stateStart -= deltaTime; }

    public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }

    public void SetBool(int id, bool value)
    {
      _parameters[id] = value;
      string state = m_Controller == null ? null : m_Controller.StateFor(id, value);
      if (state != null && StringToHash(state) != _stateHash) Play(state);
    }

    public bool GetBool(string name) { return GetBool(StringToHash(name)); }
    public bool GetBool(int id) { return _parameters.TryGetValue(id, out object v) && v is bool b && b; }
    /// <summary>
    /// Float and int parameters are only stored; no transition here reads them, unlike Unity, whose
    /// controller conditions can test them.
    /// </summary>
    public void SetFloat(string name, float value) { _parameters[StringToHash(name)] = value; }
    public void SetFloat(int id, float value) { _parameters[id] = value; }
    public float GetFloat(string name) { return _parameters.TryGetValue(StringToHash(name), out object v) && v is float f ? f : 0f; }
    public void SetInteger(string name, int value) { _parameters[StringToHash(name)] = value; }
    public void SetInteger(int id, int value) { _parameters[id] = value; }
    public int GetInteger(string name) { return _parameters.TryGetValue(StringToHash(name), out object v) && v is int i ? i : 0; }
    /// <summary>
    /// A trigger is only stored as true and starts no transition; it stays set until ResetTrigger
    /// or Rebind, whereas Unity consumes it when a transition uses it.
    /// </summary>
    public void SetTrigger(string name) { _parameters[StringToHash(name)] = true; }
    public void SetTrigger(int id) { _parameters[id] = true; }
    public void ResetTrigger(string name) { _parameters.Remove(StringToHash(name)); }
    public void ResetTrigger(int id) { _parameters.Remove(id); }
  }

  public sealed class ParticleSystem : Component
  {
    public struct Burst
    {
      public Burst(float time, short count) : this(time, count, count) { }

      public Burst(float time, short minCount, short maxCount)
      {
        this.time = time;
        this.minCount = minCount;
        this.maxCount = maxCount;
        cycleCount = 1;
        repeatInterval = 0.01f;
      }

      public float time { get; set; }
      public short minCount { get; set; }
      public short maxCount { get; set; }
      public int cycleCount { get; set; }
      public float repeatInterval { get; set; }
    }

    public struct MinMaxCurve
    {
      public float constant;
      public MinMaxCurve(float constant) { this.constant = constant; }
      public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
    }

    /// <summary>A view on the system's emission settings (a struct over the system, as in Unity).</summary>
    public struct EmissionModule
    {
      private readonly ParticleSystem _system;
      internal EmissionModule(ParticleSystem system) { _system = system; }

      public bool enabled { get { return _system._emissionEnabled; } set { _system._emissionEnabled = value; } }
      public MinMaxCurve rateOverTime { get { return _system._rateOverTime; } set { _system._rateOverTime = value; } }
      public int burstCount { get { return _system._bursts.Length; } set { Array.Resize(ref _system._bursts, value); } }
      public int GetBursts(Burst[] bursts)
      {
        int n = Math.Min(bursts.Length, _system._bursts.Length);
        Array.Copy(_system._bursts, bursts, n);
        return n;
      }
      public void SetBursts(Burst[] bursts) { _system._bursts = (Burst[])bursts.Clone(); }
      public void SetBursts(Burst[] bursts, int size) { _system._bursts = new Burst[size]; Array.Copy(bursts, _system._bursts, size); }
    }

    public struct MainModule
    {
      private readonly ParticleSystem _system;
      internal MainModule(ParticleSystem system) { _system = system; }

      public float duration { get { return _system._duration; } set { _system._duration = value; } }
      public bool loop { get { return _system._loop; } set { _system._loop = value; } }
      public MinMaxCurve startLifetime { get { return _system._startLifetime; } set { _system._startLifetime = value; } }
      public float simulationSpeed { get { return _system._simulationSpeed; } set { _system._simulationSpeed = value; } }
    }

    private bool _emissionEnabled = true;
    private MinMaxCurve _rateOverTime = 10f;
    private Burst[] _bursts = new Burst[0];
    private float _duration = 5f;
    private MinMaxCurve _startLifetime = 5f;
    private float _simulationSpeed = 1f;
    private bool _loop = true;
    private float _playStart = -1f;
    private bool _paused;

    public EmissionModule emission { get { return new EmissionModule(this); } }
    public MainModule main { get { return new MainModule(this); } }
    /// <summary>
    /// Always 0, and Emit, Clear and Simulate do nothing, as this stub keeps no particles, unlike
    /// Unity.
    /// </summary>
    public int particleCount { get { return 0; } }
    public float time { get { return _playStart < 0f ? 0f : Time.time - _playStart; } }
    public bool isPlaying { get { return _playStart >= 0f && !_paused && (_loop || Time.time - _playStart < _duration); } }
    public bool isStopped { get { return !isPlaying && !_paused; } }
    public bool isPaused { get { return _paused; } }
    public bool isEmitting { get { return isPlaying; } }

    public void Play() { Play(true); }

    public void Play(bool withChildren)
    {
      // Resuming after Pause keeps the old start, so time and the duration check include the
      // paused span, whereas Unity's clock stops while paused.
      if (!_paused || _playStart < 0f) _playStart = Time.time;
      _paused = false;
      if (withChildren) foreach (ParticleSystem ps in Children()) ps.Play(false);
    }

    public void Stop() { Stop(true); }

    public void Stop(bool withChildren)
    {
      _playStart = -1f;
      _paused = false;
      if (withChildren) foreach (ParticleSystem ps in Children()) ps.Stop(false);
    }

    /// <summary>
    /// Pauses this system only; Unity's Pause also pauses the children by default.
    /// </summary>
    public void Pause() { _paused = true; }
    public void Clear() { }
    public void Clear(bool withChildren) { }
    public void Emit(int count) { }
    public void Simulate(float t) { }
    /// <summary>
    /// Same as isPlaying, while in Unity IsAlive also stays true as long as particles emitted
    /// earlier are still alive.
    /// </summary>
    public bool IsAlive() { return isPlaying; }
    public bool IsAlive(bool withChildren) { return isPlaying; }

    private IEnumerable<ParticleSystem> Children()
    {
      foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        if (ps != this) yield return ps;
    }
  }

  public sealed class ParticleSystemRenderer : Renderer
  {
  }
}
