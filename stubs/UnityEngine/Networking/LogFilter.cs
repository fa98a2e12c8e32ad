// Stand-in for UNET's LogFilter: the networking log level and its shortcuts.
namespace UnityEngine.Networking
{
  public class LogFilter
  {
    public enum FilterLevel
    {
      Developer = 0,
      Debug = 1,
      Info = 2,
      Warn = 3,
      Error = 4,
      Fatal = 5
    }

    public static FilterLevel currentLogLevel = FilterLevel.Info;

    public static bool logDev { get { return currentLogLevel <= FilterLevel.Developer; } }
    public static bool logDebug { get { return currentLogLevel <= FilterLevel.Debug; } }
    public static bool logInfo { get { return currentLogLevel <= FilterLevel.Info; } }
    public static bool logWarn { get { return currentLogLevel <= FilterLevel.Warn; } }
    public static bool logError { get { return currentLogLevel <= FilterLevel.Error; } }
  }
}
