// Stand-in for Unity's Screen, SystemInfo, QualitySettings, RenderSettings and Gizmos: values kept, nothing drawn.
namespace UnityEngine
{
  public enum ScreenOrientation
  {
    Unknown,
    Portrait,
    PortraitUpsideDown,
    LandscapeLeft,
    LandscapeRight,
    AutoRotation,
    Landscape = 3
  }

  public static class SleepTimeout
  {
    public const int NeverSleep = -1;
    public const int SystemSetting = -2;
  }

  public struct Resolution
  {
    public int width;
    public int height;
    public int refreshRate;
  }

  public static class Screen
  {
    /// <summary>
    /// In Unity Screen.width and height are read-only and change only through SetResolution or the
    /// window; here they can be assigned directly.
    /// </summary>
    public static int width { get; set; } = 1280;
    public static int height { get; set; } = 720;
    public static float dpi { get; set; } = 320f;
    public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    public static bool fullScreen { get; set; } = true;
    public static bool autorotateToPortrait { get; set; }
    public static bool autorotateToPortraitUpsideDown { get; set; }
    public static bool autorotateToLandscapeLeft { get; set; } = true;
    public static bool autorotateToLandscapeRight { get; set; } = true;
    public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }
    /// <summary>
    /// The refresh rate is fixed at 60 here rather than read from the display, as Unity does.
    /// </summary>
    public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }

    /// <summary>
    /// The new size takes effect at once here; in Unity the switch happens at the end of the
    /// current frame.
    /// </summary>
    public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
  }

  public enum DeviceType
  {
    Unknown,
    Handheld,
    Console,
    Desktop
  }

  public static class SystemInfo
  {
    public static string deviceModel { get; set; } = "Stand-in Device";
    public static string deviceName { get; set; } = System.Environment.MachineName;
    public static string deviceUniqueIdentifier { get; set; } = System.Environment.MachineName + "-standin";
    public static DeviceType deviceType { get; set; } = DeviceType.Handheld;
    public static string graphicsDeviceName { get; set; } = "Null Device";
    public static int graphicsMemorySize { get; set; } = 1024;
    public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
    public static int systemMemorySize { get; set; } = 4096;
    public static int processorCount { get { return System.Environment.ProcessorCount; } }
    public static bool supportsGyroscope { get { return false; } }
  }

  public static class QualitySettings
  {
    private static int _level = 2;

    public static string[] names { get; set; } = { "Very Low", "Low", "Medium", "High" };
    public static int GetQualityLevel() { return _level; }
    public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }
    public static void SetQualityLevel(int index, bool applyExpensiveChanges) { _level = Mathf.Clamp(index, 0, names.Length - 1); }
    public static int vSyncCount { get; set; }
    public static int antiAliasing { get; set; }
    public static float shadowDistance { get; set; } = 50f;
    public static float lodBias { get; set; } = 1f;
  }

  public static class RenderSettings
  {
    public static bool fog { get; set; }
    public static Color fogColor { get; set; } = Color.gray;
    public static float fogDensity { get; set; } = 0.01f;
    public static Color ambientLight { get; set; } = Color.gray;
  }

  public static class Gizmos
  {
    public static Color color { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static void DrawLine(Vector3 from, Vector3 to) { }
    public static void DrawSphere(Vector3 center, float radius) { }
    public static void DrawWireSphere(Vector3 center, float radius) { }
    public static void DrawCube(Vector3 center, Vector3 size) { }
    public static void DrawWireCube(Vector3 center, Vector3 size) { }
    public static void DrawRay(Vector3 from, Vector3 direction) { }
  }
}
