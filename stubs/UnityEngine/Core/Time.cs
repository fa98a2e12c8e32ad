// Stand-in for Unity's UnityEngine.Time; the values follow the engine loop (see Engine).
namespace UnityEngine
{
  public static class Time
  {
    private static float _timeScale = 1f;

    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float fixedTime { get; internal set; }
    public static float fixedUnscaledTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float maximumDeltaTime { get; set; } = 0.3333333f;
    public static float realtimeSinceStartup { get; internal set; }
    public static float timeSinceLevelLoad { get { return time - LevelLoadTime; } }
    /// <summary>
    /// This is plain deltaTime with no smoothing, unlike Unity, which smooths the value over recent
    /// frames.
    /// </summary>
    public static float smoothDeltaTime { get { return deltaTime; } }
    public static int frameCount { get; internal set; }
    public static bool inFixedTimeStep { get; internal set; }
    internal static float LevelLoadTime;

    public static float timeScale
    {
      get { return _timeScale; }
      set { _timeScale = value < 0f ? 0f : value; }
    }

    internal static void Reset()
    {
      time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = fixedUnscaledTime = realtimeSinceStartup = 0f;
      LevelLoadTime = 0f;
      frameCount = 0;
      _timeScale = 1f;
      fixedDeltaTime = 0.02f;
    }
  }
}
