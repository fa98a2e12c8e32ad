// Stand-in for Unity's UnityEngine.Random: Range (int max exclusive, float max inclusive), value, unit shapes.
namespace UnityEngine
{
  public static class Random
  {
    private static System.Random _random = new System.Random();

    public static void InitState(int seed) { _random = new System.Random(seed); }

    public static float value { get { return (float)_random.NextDouble(); } }

    /// <summary>
    /// NextDouble stays below 1, so value never returns 1 and this Range never returns max; Unity's
    /// float results include both ends.
    /// </summary>
    public static float Range(float min, float max) { return min + (float)_random.NextDouble() * (max - min); }

    public static int Range(int min, int max) { return max <= min ? min : _random.Next(min, max); }

    public static Vector3 insideUnitSphere
    {
      get
      {
        Vector3 v;
        do { v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f);
        return v;
      }
    }

    public static Vector3 onUnitSphere
    {
      get
      {
        Vector3 v;
        do { v = insideUnitSphere; } while (v.sqrMagnitude < 1E-6f);
        return v.normalized;
      }
    }

    public static Vector2 insideUnitCircle
    {
      get
      {
        Vector2 v;
        do { v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); } while (v.sqrMagnitude > 1f);
        return v;
      }
    }

    public static Quaternion rotation { get { return Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)); } }
  }
}
