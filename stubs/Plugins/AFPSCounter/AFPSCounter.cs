// Stand-in for Code Stage's Advanced FPS Counter (CodeStage.AdvancedFPSCounter): measures frame rate from the player loop and memory from the runtime.
using System;

namespace CodeStage.AdvancedFPSCounter
{
  public class AFPSCounter : UnityEngine.MonoBehaviour
  {
    private static AFPSCounter _instance;

    public readonly FPSCounterData fpsCounter = new FPSCounterData();
    public readonly MemoryCounterData memoryCounter = new MemoryCounterData();

    /// <summary>The counter in the scene; as the plugin's AddToScene does, one is created on first use.</summary>
    public static AFPSCounter Instance
    {
      get
      {
        if (_instance == null)
        {
          var go = new UnityEngine.GameObject("Advanced FPS Counter");
          DontDestroyOnLoad(go);
          _instance = go.AddComponent<AFPSCounter>();
        }
        return _instance;
      }
    }

    private void Awake()
    {
      if (_instance == null)
        _instance = this;
    }

    private void Update()
    {
      fpsCounter.AddFrame(UnityEngine.Time.unscaledDeltaTime);
    }

    private void OnDestroy()
    {
      if (_instance == this)
        _instance = null;
    }
  }

  public class FPSCounterData
  {
    private const float UpdateInterval = 0.5f;

    private int _frames;
    private float _elapsed;
    private int _averageSamples;
    private float _averageSum;

    public int LastValue { get; private set; }
    public int LastAverageValue { get; private set; }
    /// <summary>-1 until a value has been measured since the last ResetMinMax.</summary>
    public int LastMinimumValue { get; private set; } = -1;
    public int LastMaximumValue { get; private set; } = -1;

    internal void AddFrame(float deltaTime)
    {
      if (deltaTime <= 0f)
        return;
      _frames++;
      _elapsed += deltaTime;
      if (_elapsed >= UpdateInterval)
        Refresh();
    }

    /// <summary>Turns the frames counted since the last refresh into the current, average, minimum and maximum values.</summary>
    public void Refresh()
    {
      if (_frames == 0)
        return;
      LastValue = (int)Math.Round(_frames / _elapsed);
      _frames = 0;
      _elapsed = 0f;

      _averageSum += LastValue;
      _averageSamples++;
      LastAverageValue = (int)Math.Round(_averageSum / _averageSamples);

      if (LastMinimumValue < 0 || LastValue < LastMinimumValue)
        LastMinimumValue = LastValue;
      if (LastValue > LastMaximumValue)
        LastMaximumValue = LastValue;
    }

    public void ResetAverage()
    {
      _averageSum = 0f;
      _averageSamples = 0;
      LastAverageValue = 0;
    }

    public void ResetMinMax(bool withoutDelay)
    {
      LastMinimumValue = -1;
      LastMaximumValue = -1;
    }
  }

  /// <summary>Memory in bytes: the managed heap (Mono), other memory of the process (Allocated) and what the process may use (Total).</summary>
  public class MemoryCounterData
  {
    public long LastTotalValue { get; private set; }
    public long LastAllocatedValue { get; private set; }
    public long LastMonoValue { get; private set; }

    public void Refresh()
    {
      LastMonoValue = GC.GetTotalMemory(false);
      LastAllocatedValue = Math.Max(0L, Environment.WorkingSet - LastMonoValue);
      LastTotalValue = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }
  }
}
