// Stand-in for Unity's UnityEngine.Application: paths under a data folder that the host chooses
// (Engine.Initialize), platform, version, Quit ending the engine loop.
using System;
using System.IO;

namespace UnityEngine
{
  public enum RuntimePlatform
  {
    OSXEditor = 0,
    OSXPlayer = 1,
    WindowsPlayer = 2,
    WindowsEditor = 7,
    IPhonePlayer = 8,
    IOS = 8,
    Android = 11,
    LinuxPlayer = 13,
    LinuxEditor = 16,
    WebGLPlayer = 17,
    PS4 = 25
  }

  public enum NetworkReachability
  {
    NotReachable,
    ReachableViaCarrierDataNetwork,
    ReachableViaLocalAreaNetwork
  }

  public enum SystemLanguage
  {
    Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
    Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
    Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish,
    Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
  }

  public static class Application
  {
    private static string _dataFolder;

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static event LogCallback logMessageReceived;
    public static event LogCallback logMessageReceivedThreaded;
    public static event Action quitting;

    /// <summary>
    /// Settable here and Android by default whatever the host is, unlike Unity, where it is
    /// read-only and reports the running platform.
    /// </summary>
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;
    public static bool isPlaying { get { return true; } }
    public static bool isEditor { get { return false; } }
    public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
    public static string version { get; set; } = "1.0.0";
    public static string identifier { get; set; } = "com.example.battletanksbeta";
    public static string productName { get; set; } = "Game";
    public static string companyName { get; set; } = "";
    public static string unityVersion { get { return "2017.4.0f1"; } }
    public static int targetFrameRate { get; set; } = 30;
    public static bool runInBackground { get; set; }
    public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

    /// <summary>Folder holding persistent data and the cache; set by Engine.Initialize.</summary>
    internal static string DataFolder
    {
      get
      {
        // Without Engine.Initialize, the folder falls back to one per process under the system
        // temp path, unlike Unity's fixed per-app folder.
        if (_dataFolder == null) DataFolder = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId);
        return _dataFolder;
      }
      set
      {
        _dataFolder = Path.GetFullPath(value);
        Directory.CreateDirectory(Path.Combine(_dataFolder, "persistent"));
        Directory.CreateDirectory(Path.Combine(_dataFolder, "cache"));
      }
    }

    public static string persistentDataPath { get { return Path.Combine(DataFolder, "persistent"); } }
    public static string temporaryCachePath { get { return Path.Combine(DataFolder, "cache"); } }
    /// <summary>
    /// Points at the program's folder, unlike Unity, which points at the game's data folder.
    /// </summary>
    public static string dataPath { get { return AppContext.BaseDirectory; } }
    public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

    /// <summary>The URLs that the game asked to open, most recent last.</summary>
    public static readonly System.Collections.Generic.List<string> OpenedUrls = new System.Collections.Generic.List<string>();

    public static void OpenURL(string url)
    {
      // The URL is only recorded and logged, unlike Unity, which opens it in the system's handler.
      OpenedUrls.Add(url);
      Debug.Log("Application.OpenURL: " + url);
    }

    public static void Quit() { Quit(0); }

    public static void Quit(int exitCode)
    {
      quitting?.Invoke();
      Engine.RequestQuit(exitCode);
    }

    internal static void RaiseLog(string condition, string stackTrace, LogType type)
    {
      logMessageReceived?.Invoke(condition, stackTrace, type);
      logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }
  }
}
