// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, AudioSettings, filters, UnityEngine.Audio mixer):
// nothing is heard; sources keep their settings and track play state against the engine clock.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
  public sealed class AudioClip : Object
  {
    public float length { get; private set; }
    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;
    public bool LoadAudioData() { return true; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
      return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
    }
  }

  public enum AudioRolloffMode
  {
    Logarithmic,
    Linear,
    Custom
  }

  public sealed class AudioSource : Behaviour
  {
    private double _startDsp = -1;
    private double _endDsp = double.MaxValue;
    private bool _paused;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public int priority { get; set; } = 128;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    public AudioRolloffMode rolloffMode { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public bool bypassEffects { get; set; }
    public bool bypassListenerEffects { get; set; }
    public bool bypassReverbZones { get; set; }
    public bool ignoreListenerPause { get; set; }

    /// <summary>Seconds played; a clip plays for its length (scaled by pitch) unless it loops.</summary>
    public float time
    {
      get { return _startDsp < 0 || AudioSettings.dspTime < _startDsp ? 0f : (float)(AudioSettings.dspTime - _startDsp) * pitch; }
      set { if (_startDsp >= 0) _startDsp = AudioSettings.dspTime - value / (pitch == 0f ? 1f : pitch); }
    }

    public bool isPlaying
    {
      get
      {
        if (_startDsp < 0 || _paused || !isActiveAndEnabled) return false;
        double now = AudioSettings.dspTime;
        if (now < _startDsp) return true;
        if (now >= _endDsp) return false;
        return loop || clip == null || (now - _startDsp) * pitch < clip.length;
      }
    }

    public void Play() { PlayScheduled(AudioSettings.dspTime); }
    /// <summary>
    /// The delay is ignored and the clip starts at once, unlike Unity, which delays the start by
    /// that many samples at 44.1 kHz.
    /// </summary>
    public void Play(ulong delay) { Play(); }
    public void PlayDelayed(float delay) { PlayScheduled(AudioSettings.dspTime + delay); }

    public void PlayScheduled(double dspTime)
    {
      _startDsp = dspTime;
      _endDsp = double.MaxValue;
      _paused = false;
    }

    public void SetScheduledStartTime(double dspTime) { _startDsp = dspTime; }
    public void SetScheduledEndTime(double dspTime) { _endDsp = dspTime; }
    public void Stop() { _startDsp = -1; _paused = false; }
    public void Pause() { _paused = true; }
    public void UnPause() { _paused = false; }
    /// <summary>
    /// Nothing plays and the play state is left as it was, while Unity plays the clip once through
    /// this source without changing its clip.
    /// </summary>
    public void PlayOneShot(AudioClip clip) { }
    public void PlayOneShot(AudioClip clip, float volumeScale) { }
    /// <summary>
    /// No object or source is created, unlike Unity, which makes a temporary object with a source
    /// at the position to play the clip.
    /// </summary>
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
  }

  public sealed class AudioListener : Behaviour
  {
    public static float volume { get; set; } = 1f;
    /// <summary>
    /// Sources ignore this flag in this stub (isPlaying never checks it), unlike Unity, which
    /// pauses every source that does not ignore listener pause.
    /// </summary>
    public static bool pause { get; set; }
  }

  public static class AudioSettings
  {
    /// <summary>The audio clock: follows the engine's unscaled time.</summary>
    public static double dspTime { get { return Time.unscaledTime; } }
    public static int outputSampleRate { get; set; } = 44100;
  }

  public sealed class AudioLowPassFilter : Behaviour
  {
    public float cutoffFrequency { get; set; } = 5000f;
    public float lowpassResonanceQ { get; set; } = 1f;
  }

  public sealed class AudioHighPassFilter : Behaviour
  {
    public float cutoffFrequency { get; set; } = 5000f;
  }

  public sealed class AudioReverbZone : Behaviour
  {
  }
}

namespace UnityEngine.Audio
{
  public class AudioMixer : Object
  {
    private readonly Dictionary<string, AudioMixerSnapshot> _snapshots = new Dictionary<string, AudioMixerSnapshot>();
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    /// <summary>The named snapshot (made on first request, as the mixer asset isn't there to list them).</summary>
    public AudioMixerSnapshot FindSnapshot(string name)
    {
      if (!_snapshots.TryGetValue(name, out AudioMixerSnapshot s))
      {
        s = new AudioMixerSnapshot(this) { name = name };
        _snapshots[name] = s;
      }
      return s;
    }

    /// <summary>
    /// Always empty in this stub, unlike Unity, which gives the mixer's groups matching the path.
    /// </summary>
    public AudioMixerGroup[] FindMatchingGroups(string subPath) { return new AudioMixerGroup[0]; }

    /// <summary>Remembers the weights given; the snapshot with the largest weight becomes current.</summary>
    public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
    {
      int best = -1;
      for (int i = 0; i < snapshots.Length && i < weights.Length; i++)
        if (best < 0 || weights[i] > weights[best]) best = i;
      if (best >= 0) CurrentSnapshot = snapshots[best];
    }

    public AudioMixerSnapshot CurrentSnapshot { get; internal set; }

    /// <summary>
    /// Any name is accepted and stored, unlike Unity, which returns false for a parameter the mixer
    /// does not expose.
    /// </summary>
    public bool SetFloat(string name, float value) { _floats[name] = value; return true; }
    public bool GetFloat(string name, out float value) { return _floats.TryGetValue(name, out value); }
    public bool ClearFloat(string name) { return _floats.Remove(name); }
  }

  public class AudioMixerSnapshot : Object
  {
    internal AudioMixerSnapshot(AudioMixer mixer) { audioMixer = mixer; }
    public AudioMixer audioMixer { get; private set; }
    /// <summary>
    /// The switch happens at once and timeToReach is ignored, unlike Unity, which blends over that
    /// time.
    /// </summary>
    public void TransitionTo(float timeToReach) { audioMixer.CurrentSnapshot = this; }
  }

  public class AudioMixerGroup : Object
  {
    public AudioMixer audioMixer { get; internal set; }
  }
}
