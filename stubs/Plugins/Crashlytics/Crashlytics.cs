// Stand-in for Fabric Crashlytics (Fabric.Crashlytics): breadcrumbs, keys and the user id go to the log, nothing is uploaded.
namespace Fabric.Crashlytics
{
  public static class Crashlytics
  {
    public static void Log(string message)
    {
      UnityEngine.Debug.Log("[Crashlytics] " + message);
    }

    public static void SetKeyValue(string key, string value)
    {
      UnityEngine.Debug.Log("[Crashlytics] " + key + " = " + value);
    }

    public static void SetUserIdentifier(string identifier)
    {
      UnityEngine.Debug.Log("[Crashlytics] user " + identifier);
    }
  }
}
